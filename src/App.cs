using System;
using System.Windows;
using System.Windows.Markup;

namespace Shimmer
{
    /// <summary>The start: the three button styles MainWindow looks up, then the window.</summary>
    internal class App : Application
    {
        const string Ns = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
                          "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' ";

        // Every style fills from Background and lightens under the mouse; they differ in shape
        // and size only.
        static Style Button(string setters, string shape, string content)
        {
            return (Style)XamlReader.Parse(
                "<Style " + Ns + "TargetType='Button'>" +
                "<Setter Property='Foreground' Value='#EDEFF3'/><Setter Property='Background' Value='Transparent'/>" +
                "<Setter Property='Cursor' Value='Hand'/><Setter Property='FocusVisualStyle' Value='{x:Null}'/>" + setters +
                "<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'><Grid>" +
                string.Format(shape, "Fill='{TemplateBinding Background}'") +
                string.Format(shape, "x:Name='hover' Fill='#1FFFFFFF' Opacity='0'") + content +
                "</Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'>" +
                "<Setter TargetName='hover' Property='Opacity' Value='1'/></Trigger></ControlTemplate.Triggers>" +
                "</ControlTemplate></Setter.Value></Setter></Style>");
        }

        [STAThread]
        static void Main(string[] args)
        {
            App app = new App();
            // Sidebar rows and library pills: content on the left, rounded corners.
            app.Resources["Nav"] = Button(
                "<Setter Property='Height' Value='40'/><Setter Property='Padding' Value='12,0,12,0'/>",
                "<Rectangle RadiusX='8' RadiusY='8' {0}/>",
                "<ContentPresenter Margin='{TemplateBinding Padding}' HorizontalAlignment='Left' VerticalAlignment='Center'/>");
            // Round glyph buttons in the icon font; the speed and A-B buttons are wider pills of
            // the same height.
            app.Resources["Icon"] = Button(
                "<Setter Property='Width' Value='40'/><Setter Property='Height' Value='40'/><Setter Property='FontSize' Value='16'/>" +
                "<Setter Property='FontFamily' Value='Segoe Fluent Icons, Segoe MDL2 Assets'/>",
                "<Rectangle RadiusX='20' RadiusY='20' {0}/>",
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>");
            // The large play/pause and slideshow button in the middle of the player bar.
            app.Resources["Play"] = Button(
                "<Setter Property='Width' Value='56'/><Setter Property='Height' Value='56'/><Setter Property='FontSize' Value='22'/>" +
                "<Setter Property='Margin' Value='14,0,14,0'/><Setter Property='Background' Value='#2E8BFF'/>" +
                "<Setter Property='Foreground' Value='White'/><Setter Property='FontFamily' Value='Segoe Fluent Icons, Segoe MDL2 Assets'/>",
                "<Ellipse {0}/>",
                "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>");
            // A file or folder handed to the program opens once the window has loaded.
            app.Run(new MainWindow(args.Length > 0 ? args[0] : null));
        }
    }
}
