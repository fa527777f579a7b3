/*
 * Every test GETs a page built by Page and posts its form back through Post, then checks the
 * returned HTML, the files under Images and, in one test, database rows through Sqlite. Post
 * copies the page's __VIEWSTATE and __EVENTVALIDATION into the post, so each post costs a GET
 * first. Upload and PostBack are the two kinds of post used: a file upload with Button1, and a
 * page postback carrying an event argument. Http and Run are static and shared, and Run ties each
 * test's rows and file names to this run. One test drives headless Chromium through chromedriver's
 * WebDriver protocol.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// Drives Base/imageUpload/imageMultiShow.aspx as a browser does, on the program that ./test started.
// Each test works on its own record (tablename) of this run (irecno).
public class ImageMultiShowTests
{
    /// <summary>
    /// Four levels up from the test output folder.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    static readonly string Images = Path.Combine(Root, "web/Base/imageUpload/images");
    /// <summary>
    /// Seconds modulo 10^9 fit an int; the value is sent as irecno and appears in every saved file
    /// name.
    /// </summary>
    static readonly int Run = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() % 1000000000);
    static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/Base/imageUpload/") };

    [Fact]
    public async Task ShowListsTheImagesOfTheRecordAndShowsTheFirst()
    {
        await Upload(Page("Show"), "one", Png(30, 20), "one.png");
        // A name with & and < must come back HTML-encoded.
        Assert.Contains(">two &amp; &lt;2&gt;</span>", await Upload(Page("Show"), "two & <2>", Png(30, 20), "two.png"));

        // usetype=view with width and height must size Image1 to 200 by 100 pixels.
        string view = await Http.GetStringAsync(Page("Show", "view", "&width=200&height=100"));
        // The first uploaded image is shown, stored under a month folder as
        // 1_Show_<Run>_..._one.png.
        Assert.Matches("/Base/imageUpload/images/[0-9-]+/1_Show_" + Run + "_.*_one.png$", Src(view));
        Assert.Contains("style=\"height:100px;width:200px", Regex.Match(view, "<img id=\"Image1\"[^>]*>").Value);
        // The shown image's cell is the one with a background colour.
        Assert.Matches("<td id=\"tableCell\\d+\" style=\"[^\"]*background-color[^\"]*\"><span[^>]*>one</span>", view);
        Assert.Contains(">two &amp; &lt;2&gt;</span>", view);
        // View mode renders neither remove nor plus controls.
        Assert.DoesNotContain("remove.png", view);
        Assert.DoesNotContain("plus.png", view);

        string modify = await Http.GetStringAsync(Page("Show"));
        // Modify mode, the default, renders one remove control per image.
        Assert.Equal(2, Regex.Matches(modify, "remove.png").Count);
        Assert.Contains("plus.png", modify);
    }

    [Fact]
    public async Task PickShowsTheClickedImage()
    {
        await Upload(Page("Pick"), "one", Png(30, 20), "one.png");
        await Upload(Page("Pick"), "two", Png(30, 20), "two.png");
        // The second showImage argument belongs to the second image's cell.
        string second = Regex.Matches(await Http.GetStringAsync(Page("Pick")), @"showImage:(\d+)")[1].Groups[1].Value;

        string picked = await PostBack(Page("Pick"), "showImage:" + second);
        Assert.EndsWith("_two.png", Src(picked));
        Assert.Matches("<input[^>]*value=\"two\"[^>]*id=\"TextBox1\"", picked);
        Assert.Matches("<td id=\"tableCell" + second + "\" style=\"[^\"]*background-color", picked);
    }

    [Fact]
    public async Task DeleteRemovesTheRowAndItsFilesAndShowsTheImageLeft()
    {
        await Upload(Page("Delete"), "one", Png(30, 20), "one.png");
        await Upload(Page("Delete"), "two", Png(30, 20), "two.png");
        // The first deleteImage argument belongs to image one.
        string first = Regex.Match(await Http.GetStringAsync(Page("Delete")), @"deleteImage:(\d+)").Groups[1].Value;
        // Two images, each with its compressed copy, give 4 files.
        Assert.Equal(4, Files("Delete").Length);
        // A delete posted from another table's page must leave this record's image in place.
        await PostBack(Page("Elsewhere"), "deleteImage:" + first);
        Assert.Contains(">one</span>", await Http.GetStringAsync(Page("Delete")));

        string left = await PostBack(Page("Delete"), "deleteImage:" + first);
        Assert.EndsWith("_two.png", Src(left));
        Assert.DoesNotContain(">one</span>", await Http.GetStringAsync(Page("Delete")));
        // Ordinal order puts "_two.png" before "_two_compress.png" because '.' sorts before '_'.
        Assert.Equal(new[] { "_two.png", "_two_compress.png" }, Files("Delete").Select(file => file.Substring(file.LastIndexOf("_two"))).Order(StringComparer.Ordinal));
    }

    [Fact]
    public async Task UploadSavesTheImageAndItsCompressedCopy()
    {
        // 300x150 is large enough to check the shrink factor.
        string page = await Upload(Page("Upload"), "photo", Png(300, 150), "photo.png");

        string[] files = Files("Upload");
        string original = files.Single(file => file.EndsWith("_photo.png"));
        string small = files.Single(file => file.EndsWith("_photo_compress.png"));
        Assert.Equal("images/" + Path.GetRelativePath(Images, original), Src(page));
        // The compressed copy is JPEG despite its .png name, a third of each side: 100x50.
        Assert.Equal((100, 50), JpegSize(File.ReadAllBytes(small)));
        Assert.Matches("<td id=\"tableCell\\d+\"[^>]*><span[^>]*>photo</span>.*plus.png", page);
        Assert.Contains(">photo</span>", await Http.GetStringAsync(Page("Upload")));
    }

    [Fact]
    public async Task UploadRefusesNoFileTooBigAndNotAnImage()
    {
        Assert.Contains("alert('你还没有选择文件')", await Upload(Page("Refuse"), "none", null, null));
        // filesize=1 sets the limit the alert reports, 1KB, which this PNG exceeds.
        Assert.Contains("alert(\"文件太大，不能超过1KB\")", await Upload(Page("Refuse", more: "&filesize=1"), "big", Png(300, 150), "big.png"));
        Assert.Contains("alert('文件格式不正确！')", await Upload(Page("Refuse"), "text", Encoding.UTF8.GetBytes("not an image"), "note.txt", "text/plain"));
        // A real PNG named .txt is refused too, so the extension is checked as well as the
        // content.
        Assert.Contains("alert('文件格式不正确！')", await Upload(Page("Refuse"), "renamed", Png(30, 20), "photo.txt"));
        // No refused upload may leave a file or a row.
        Assert.Empty(Files("Refuse"));
        Assert.DoesNotContain("tableCell", await Http.GetStringAsync(Page("Refuse")));
    }

    [Fact]
    public async Task UploadOutsideAddDeletesTheRowsOfTheRecordWithoutImage()
    {
        // Same yyyy-MM folder layout the page uses for uploads.
        string month = DateTime.Now.ToString("yyyy-MM");
        // sImageID is left null, marking a row without an image.
        Sqlite("insert into FileUplad (iFormID, sTableName, iTableRecNo, sYearMonth, sFileName, iType) values (?, ?, ?, ?, ?, ?)", 1, "Purge", Run, month, "old.png", 0);
        // The empty segment between Run and old gives the double underscore.
        string[] old = { $"{month}/1_Purge_{Run}__old.png", $"{month}/1_Purge_{Run}__old_compress.png" };
        Directory.CreateDirectory(Path.Combine(Images, month));
        foreach (string file in old)
            File.WriteAllText(Path.Combine(Images, file), "old");
        string withoutImage = "select count(*) from FileUplad where sTableName = ? and iTableRecNo = ? and sImageID is null";

        // usetype=add must keep the row without image and its files.
        await Upload(Page("Purge", "add"), "kept", Png(30, 20), "kept.png");
        Assert.Equal("1", Sqlite(withoutImage, "Purge", Run));
        Assert.All(old, file => Assert.True(File.Exists(Path.Combine(Images, file))));

        // An upload in modify mode must delete that row and both of its files.
        await Upload(Page("Purge"), "purged", Png(30, 20), "purged.png");
        Assert.Equal("0", Sqlite(withoutImage, "Purge", Run));
        Assert.All(old, file => Assert.False(File.Exists(Path.Combine(Images, file))));
    }

    [Fact]
    public async Task ImageOpensInANewWindowAndPlusBringsUpTheFileChooser()
    {
        await Upload(Page("Client"), "one", Png(30, 20), "one.png");
        using Process driver = Process.Start(new ProcessStartInfo("chromedriver", "--port=9515") { RedirectStandardOutput = true });
        try
        {
            // A new session on headless Chromium with a fresh profile folder; only SEVERE browser
            // log entries are kept.
            string browser = await WebDriver("session", new { capabilities = new { alwaysMatch = new Dictionary<string, object> {
                ["goog:chromeOptions"] = new { binary = "/usr/bin/chromium", args = new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                    "--disable-background-networking", "--disable-component-update", "--disable-sync", "--user-data-dir=" + Directory.CreateTempSubdirectory().FullName } },
                ["goog:loggingPrefs"] = new { browser = "SEVERE" } } } });
            Task<string> Script(string script) => WebDriver(browser + "/execute/sync", new { script, args = new object[0] });
            // Finds the element by CSS selector, then clicks it by the id that came back.
            async Task Click(string css) => await WebDriver(browser + "/element/" + await WebDriver(browser + "/element", new { @using = "css selector", value = css }) + "/click", new { });
            await WebDriver(browser + "/url", new { url = Http.BaseAddress + Page("Client") });
            // The page's script library must have loaded.
            Assert.Equal("function", await Script("return typeof $.messager.confirm"));
            // No script error may be logged while the page loads.
            Assert.DoesNotContain("\"source\":\"javascript\"", await WebDriver(browser + "/se/log", new { type = "browser" }));

            await Click("#Image1");
            string[] windows = JsonNode.Parse(await WebDriver(browser + "/window/handles", null)).AsArray().Select(handle => (string)handle).ToArray();
            Assert.Equal(2, windows.Length);
            await WebDriver(browser + "/window", new { handle = windows[1] });
            // The new window's URL must end with the image's src.
            Assert.EndsWith(Src(await Http.GetStringAsync(Page("Client"))), await WebDriver(browser + "/url", null));
            await WebDriver(browser + "/window", new { handle = windows[0] });

            // The file input's click is recorded and cancelled so no chooser opens; window.stays
            // would be lost if the page reloaded.
            await Script("window.stays = true; FileUpload1.onclick = function (e) { window.chosen = true; e.preventDefault(); }");
            // The link inside Table1 is the plus control.
            await Click("#Table1 a");
            await Task.Delay(1000);
            Assert.Equal("true", await Script("return window.chosen === true && window.stays === true"));
        }
        finally
        {
            // Kills the whole process tree, including the browser chromedriver started.
            driver.Kill(true);
        }
    }

    static string Page(string table, string usetype = "modify", string more = "") =>
        $"imageMultiShow.aspx?iformid=1&tablename={table}&irecno={Run}&usetype={usetype}{more}";

    static string Src(string page) => Regex.Match(page, "<img id=\"Image1\"[^>]*src=\"([^\"]*)\"").Groups[1].Value;

    /// <summary>
    /// Matches this run's files of one table in all month folders; gives an empty array when Images
    /// does not exist yet.
    /// </summary>
    static string[] Files(string table) =>
        Directory.Exists(Images) ? Directory.GetFiles(Images, $"1_{table}_{Run}_*", SearchOption.AllDirectories) : [];

    /// <summary>
    /// Posts as the page's own __doPostBack would, with the page as event target.
    /// </summary>
    static Task<string> PostBack(string url, string eventArgument) =>
        Post(url, new() { ["__EVENTTARGET"] = "__Page", ["__EVENTARGUMENT"] = eventArgument }, null);

    /// <summary>
    /// A null file sends the form with no file part, as when nothing is chosen.
    /// </summary>
    static Task<string> Upload(string url, string name, byte[] file, string fileName, string contentType = "image/png")
    {
        ByteArrayContent part = null;
        if (file != null)
        {
            part = new ByteArrayContent(file);
            part.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            // The field name is quoted, as a browser sends it.
            part.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"FileUpload1\"", FileName = "\"" + fileName + "\"" };
        }
        return Post(url, new() { ["TextBox1"] = name, ["Button1"] = "上传" }, part);
    }

    // GETs the page, then posts its form back with the fields it rendered, as the browser does.
    static async Task<string> Post(string url, Dictionary<string, string> fields, HttpContent file)
    {
        string page = await Http.GetStringAsync(url);
        var form = new MultipartFormDataContent();
        foreach (string hidden in new[] { "__VIEWSTATE", "__EVENTVALIDATION" })
            fields[hidden] = Regex.Match(page, "id=\"" + hidden + "\" value=\"([^\"]*)\"").Groups[1].Value;
        foreach (var field in fields)
            form.Add(new StringContent(field.Value), "\"" + field.Key + "\"");
        if (file != null)
            form.Add(file);
        HttpResponseMessage response = await Http.PostAsync(url, form);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadAsStringAsync();
    }

    // One WebDriver command to the chromedriver on 9515 (GET without a body); returns its value: a session's or an element's id, else its JSON text.
    static async Task<string> WebDriver(string path, object body)
    {
        using var driver = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:9515/") };
        HttpResponseMessage response = null;
        // Retries refused connections 200 ms apart while chromedriver starts; after 50 retries the
        // 51st failure propagates.
        for (int tries = 0; response == null; tries++)
            try
            {
                response = body == null ? await driver.GetAsync(path) : await driver.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
            }
            catch (HttpRequestException) when (tries < 50)
            {
                await Task.Delay(200);
            }
        string answer = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, answer);
        JsonNode value = JsonNode.Parse(answer)["value"];
        // A session reply becomes "session/<id>", the prefix of later paths; an element reply
        // gives its id under the W3C element key.
        if (value is JsonObject found)
            return found["sessionId"] != null ? "session/" + found["sessionId"] : (string)found["element-6066-11e4-a52e-4f735466cecf"];
        // Other values come back as text, such as "function" or "true"; a missing value gives
        // null.
        return value?.ToString();
    }

    // Runs one statement on the SQL Server stand-in's database, its values as parameters; returns the first row.
    static string Sqlite(string sql, params object[] values)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        // isolation_level=None commits each statement at once; no row prints an empty line, and
        // several columns print space-separated.
        string script = "import sqlite3, sys; print(*sqlite3.connect(sys.argv[1], isolation_level=None).execute(sys.argv[2], sys.argv[3:]).fetchone() or ())";
        // Every value is passed as a string argument and bound as a parameter.
        foreach (string argument in new[] { "-c", script, Path.Combine(Root, "db/sysBase.db"), sql }.Concat(values.Select(value => value.ToString())))
            start.ArgumentList.Add(argument);
        using Process python = Process.Start(start);
        string output = python.StandardOutput.ReadToEnd().Trim();
        python.WaitForExit();
        // A failed statement makes python3 exit non-zero, which fails the test.
        Assert.Equal(0, python.ExitCode);
        return output;
    }

    /// <summary>
    /// Builds a valid 8-bit RGB PNG whose colours vary with x and y.
    /// </summary>
    static byte[] Png(int width, int height)
    {
        var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++)
            {
                // Each scanline starts with filter type 0, none.
                zlib.WriteByte(0);
                for (int x = 0; x < width; x++)
                    zlib.Write([(byte)(x * 3), (byte)(y * 5), (byte)(x ^ y)]);
            }
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // Bit depth 8, colour type 2 (RGB), then default compression, filter and interlace.
        Chunk(png, "IHDR", [.. BigEndian(width), .. BigEndian(height), 8, 2, 0, 0, 0]);
        Chunk(png, "IDAT", pixels.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Writes one chunk: data length, type plus data, then the CRC-32 of type and data.
    /// </summary>
    static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }
        png.Write(BigEndian(data.Length));
        png.Write(typed);
        // The CRC is inverted at the end, as CRC-32 requires.
        png.Write(BigEndian((int)~crc));
    }

    static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    // The (width, height) of a JPEG's frame header; fails on what is not a JPEG.
    static (int, int) JpegSize(byte[] jpeg)
    {
        // Starts after the SOI marker and steps over segments until SOF0, SOF1 or SOF2.
        Assert.True(jpeg[0] == 0xFF && jpeg[1] == 0xD8, "not a JPEG");
        int i = 2;
        while (jpeg[i + 1] < 0xC0 || jpeg[i + 1] > 0xC2)
            i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]);
        // Height is at offsets 5 and 6 and width at 7 and 8, returned as (width, height).
        return (jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6]);
    }
}
