using System;
using System.IO;
using Shimmer;
using Xunit;

public class PhotoIndexTests
{
    const int W = 96, H = 64;

    static byte[] Picture(Func<int, int, double> f)
    {
        byte[] px = new byte[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++) px[y * W + x] = (byte)Math.Max(0, Math.Min(255, f(x, y)));
        return px;
    }

    static double Waves(int x, int y) => 128 + 90 * Math.Sin(x * 0.21 + y * 0.13) * Math.Cos(y * 0.09);

    [Fact]
    public void Distance_counts_the_differing_bits()
    {
        Assert.Equal(0, PhotoIndex.Distance(0xF0F0, 0xF0F0));
        Assert.Equal(2, PhotoIndex.Distance(0b1011, 0b0001));
        Assert.Equal(64, PhotoIndex.Distance(0, ulong.MaxValue));
    }

    [Fact]
    public void Hash_keeps_a_brighter_copy_close_and_a_different_picture_far()
    {
        ulong hash = PhotoIndex.Hash(Picture(Waves), W, H);
        Assert.NotEqual(0UL, hash);
        Assert.InRange(PhotoIndex.Distance(hash, PhotoIndex.Hash(Picture((x, y) => Waves(x, y) + 12), W, H)), 0, 3);
        Assert.True(PhotoIndex.Distance(hash, PhotoIndex.Hash(Picture((x, y) => Waves(W - 1 - x, y)), W, H)) > 20);
    }

    [Fact]
    public void Sharpness_puts_a_crisp_pattern_above_the_blur_limit_and_its_blurred_copy_below()
    {
        byte[] crisp = Picture((x, y) => ((x / 4 + y / 4) % 2) * 255);
        // A 7×7 box blur of the same pattern.
        byte[] blurred = Picture((x, y) =>
        {
            double sum = 0;
            for (int dy = -3; dy <= 3; dy++)
                for (int dx = -3; dx <= 3; dx++)
                    sum += crisp[Math.Clamp(y + dy, 0, H - 1) * W + Math.Clamp(x + dx, 0, W - 1)];
            return sum / 49;
        });
        float sharp = PhotoIndex.Sharpness(crisp, W, H), soft = PhotoIndex.Sharpness(blurred, W, H);
        Assert.True(sharp >= 0.7f, "crisp " + sharp);
        Assert.True(soft < 0.7f, "blurred " + soft);
        Assert.True(soft < sharp);
    }

    [Fact]
    public void The_index_file_reads_back_every_field_and_drops_a_forgotten_photo_on_save()
    {
        string file = Path.Combine(Path.GetTempPath(), "shimmer-" + Guid.NewGuid().ToString("N"), "photos2.tsv");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        DateTime when = new DateTime(2024, 5, 1, 12, 30, 0);
        File.WriteAllLines(file, new[]
        {
            @"C:\Pics\menu.jpg" + "\t" + when.Ticks + "\t4000\t3000\t0.8125\tF0E1D2C3B4A59687\tSoup of the day",
            @"C:\Pics\blurry.jpg" + "\t" + when.Ticks + "\t640\t480\t-1\t0\t"
        });
        try
        {
            PhotoIndex index = new PhotoIndex(file);
            index.Forget(@"C:\Pics\blurry.jpg");
            index.Save();

            PhotoIndex again = new PhotoIndex(file);
            // Paths compare as Windows does, whatever their case.
            PhotoInfo menu = again.Get(@"c:\pics\MENU.jpg");
            Assert.Equal("Soup of the day", menu.Text);
            Assert.Equal(0.8125f, menu.Sharp);
            Assert.Equal(0xF0E1D2C3B4A59687UL, menu.Hash);
            Assert.Equal(4000, menu.W);
            Assert.Equal(3000, menu.H);
            Assert.Equal(when, menu.Modified);
            Assert.Null(again.Get(@"C:\Pics\blurry.jpg"));
            Assert.Single(File.ReadAllLines(file));
        }
        finally { Directory.Delete(Path.GetDirectoryName(file), true); }
    }

    [Fact]
    public void A_damaged_index_file_gives_an_empty_index()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "C:\\a.jpg\t638000000000000000\t40\t30\t0.5\tABC\tfine\nC:\\b.jpg\tnot a time\n");
        try { Assert.Null(new PhotoIndex(file).Get("C:\\a.jpg")); }
        finally { File.Delete(file); }
    }
}
