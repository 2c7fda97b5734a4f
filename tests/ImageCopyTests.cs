/*
 * Each test gets a fresh temp directory holding a 3 MiB drive file "E" filled with 0xEE and an
 * open Form1, then drives Module1 directly and checks the files. Copy runs a job synchronously and
 * asserts the buttons are restored afterwards. The version check runs against a local HttpListener
 * on a free port.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using ImageCopy;
using Xunit;

// Runs under stubs/run: the drives are files in a folder of the test's own (IMAGECOPY_DRIVES).
public class ImageCopyTests : IDisposable
{
    /// <summary>
    /// 3 &lt;&lt; 20 is 3145728 bytes, 3 MiB.
    /// </summary>
    private const int DriveSize = 3 << 20;
    /// <summary>
    /// A unique folder per test keeps parallel runs apart, and Dispose deletes it.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "imagecopy-" + Guid.NewGuid());
    private readonly string drive;
    private readonly string imagePath;
    private readonly Form1 form;

    public ImageCopyTests()
    {
        Directory.CreateDirectory(dir);
        // The drive file is named by its letter inside this folder, so "E" stands for drive E:.
        Environment.SetEnvironmentVariable("IMAGECOPY_DRIVES", dir);
        drive = Path.Combine(dir, "E");
        imagePath = Path.Combine(dir, "image.img");
        // The 0xEE fill tells untouched bytes apart from zeros a job writes.
        File.WriteAllBytes(drive, Enumerable.Repeat((byte)0xEE, DriveSize).ToArray());
        form = new Form1();
        form.Show();
    }

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(dir, true);
    }

    private static byte[] RandomBytes(int count)
    {
        byte[] bytes = new byte[count];
        // Seeding with count makes the bytes repeatable: the same length always yields the same
        // data.
        new Random(count).NextBytes(bytes);
        return bytes;
    }

    private string Copy(int job, string path, bool compressed)
    {
        imageinfo info = new imageinfo();
        info.Articlenumber = "4711";
        info.Revision = "1.0";
        info.Path = path;
        string message = Module1.copyJob(job, info, "E:", compressed, form);
        // copyJob returns only after the job ends, leaving Write and Read enabled and Cancel
        // disabled.
        Assert.True(form.button6.Enabled && form.button7.Enabled && !form.button5.Enabled);
        return message;
    }

    [Fact]
    public void ArticleNumberListsItsVersionsAndPaths()
    {
        string config = Path.Combine(dir, "config.xml");
        File.WriteAllText(config, "<ImageConfiguration><ImageMapping><articlenumber>4711</articlenumber>"
            + "<Image><ImageVersion>1.0</ImageVersion><Path>images/a-1.0.img</Path></Image>"
            + "<Image><ImageVersion>1.1</ImageVersion><Path>images/a-1.1.img</Path></Image></ImageMapping>"
            + "<ImageMapping><articlenumber>4712</articlenumber></ImageMapping></ImageConfiguration>");
        form.mySettings.ConfigurationFilePath = config;
        Module1.PopulateArtNumbersFromXml(form);
        Assert.Equal(new object[] { "4711", "4712" }, form.comboBoxArtNo.Items.Cast<object>());

        form.comboBoxArtNo.Text = "4711";
        Assert.Equal(new object[] { "1.0", "1.1" }, form.comboBox2.Items.Cast<object>());
        Assert.Equal("images/a-1.0.img", form.textBox1.Text);
        Assert.Equal("a-1.0.img", form.textBox4.Text);
        form.comboBox2.SelectedIndex = 1;
        Assert.Equal("images/a-1.1.img", form.textBox1.Text);
        Assert.Equal("a-1.1.img", form.textBox4.Text);

        // a mapping without an Image, and an unknown article, leave no path to write
        foreach (string article in new[] { "4712", "9999" })
        {
            // Selecting 4711 first fills the lists, so the next assertions prove they are emptied.
            form.comboBoxArtNo.Text = "4711";
            form.comboBoxArtNo.Text = article;
            Assert.Empty(form.comboBox2.Items);
            Assert.Equal("", form.textBox1.Text);
            Assert.Equal("", form.textBox4.Text);
        }
    }

    [Fact]
    public void RefreshListsTheRemovableDrives()
    {
        // A second drive file makes Refresh list G: after E:.
        File.WriteAllBytes(Path.Combine(dir, "G"), new byte[512]);
        Module1.bRefresh(form);
        Assert.Equal(new object[] { "E:", "G:" }, form.comboBox1.Items.Cast<object>());
    }

    [Fact]
    public void WriteCopiesTheImageAndPadsItsLastSector()
    {
        // (2 << 20) + 1000 = 2098152 bytes ends 488 bytes into a 512-byte sector; the next sector
        // boundary is 2098176, so 24 zero bytes of padding are expected, then the untouched 0xEE.
        byte[] image = RandomBytes((2 << 20) + 1000);
        File.WriteAllBytes(imagePath, image);
        Assert.Contains("written to E:", Copy(Module1.WRITINGTODISK, imagePath, false));
        byte[] disk = File.ReadAllBytes(drive);
        Assert.Equal(image, disk.Take(image.Length));
        Assert.Equal(new byte[24], disk.Skip(image.Length).Take(24));
        Assert.Equal(0xEE, disk[image.Length + 24]);
    }

    [Fact]
    public void WriteRefusesATooLargeOrMissingImage()
    {
        // One byte more than the drive, so the write must be refused before anything is written.
        File.WriteAllBytes(imagePath, new byte[DriveSize + 1]);
        Assert.Equal("The image is larger than the drive.", Copy(Module1.WRITINGTODISK, imagePath, false));
        Assert.Contains("No such file", Copy(Module1.WRITINGTODISK, Path.Combine(dir, "missing.img"), false));
        // Neither refused job touched the drive.
        Assert.All(File.ReadAllBytes(drive), b => Assert.Equal(0xEE, b));
    }

    [Fact]
    public void ReadCopiesTheWholeDrive()
    {
        byte[] disk = RandomBytes(DriveSize);
        File.WriteAllBytes(drive, disk);
        Assert.Contains("E: was read", Copy(Module1.WRITETOIMAGE, imagePath, false));
        Assert.Equal(disk, File.ReadAllBytes(imagePath));
    }

    [Fact]
    public void CompressedImageRoundTrip()
    {
        byte[] disk = RandomBytes(DriveSize);
        File.WriteAllBytes(drive, disk);
        string packed = imagePath + ".gz";
        Assert.Contains("E: was read", Copy(Module1.WRITETOIMAGE, packed, true));
        MemoryStream unpacked = new MemoryStream();
        using (GZipStream gzip = new GZipStream(File.OpenRead(packed), CompressionMode.Decompress))
            gzip.CopyTo(unpacked);
        Assert.Equal(disk, unpacked.ToArray());

        // Zeroing the drive first means the matching bytes can only come from decompressing the
        // image.
        File.WriteAllBytes(drive, new byte[DriveSize]);
        Assert.Contains("written to E:", Copy(Module1.WRITINGTODISK, packed, true));
        Assert.Equal(disk, File.ReadAllBytes(drive));
    }

    [Fact]
    public void VersionCheckFindsOnlyANewerVersion()
    {
        // Binding port 0 gets a free port, which is released for HttpListener to use.
        System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        VerCheckParams param = new VerCheckParams();
        param.URLversion = url + "version.txt";
        try
        {
            foreach (string version in new[] { "99.0", "1.0.0.0" })
            {
                // Queues one response per loop, serving the version text for that iteration.
                listener.BeginGetContext(result =>
                {
                    HttpListenerResponse response = listener.EndGetContext(result).Response;
                    byte[] text = Encoding.ASCII.GetBytes(version + "\n");
                    response.OutputStream.Write(text, 0, text.Length);
                    response.Close();
                }, null);
                Assert.Equal(version == "99.0", Module1.newerVersionAvailable(param));
            }
        }
        finally
        {
            listener.Close();
        }
    }
}
