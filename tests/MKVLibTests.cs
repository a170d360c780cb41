using System;
using System.Diagnostics;
using System.IO;
using MKVLibrary;
using Xunit;

// MKVLib keeps its parse state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MKVLibTests {
  public class MKVLibTests {
    static string data = Path.Combine(AppContext.BaseDirectory, "data");

    static string Copy(string fixture) {
      string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mkv");

      File.Copy(Path.Combine(data, fixture), path);
      return path;
    }// End of Copy

    /// <summary>
    /// A file made by hand: EBML header, Segment, the given SeekHead and any Void after it, the given
    /// Info, by default one without Duration or Title, and an empty Cluster.
    /// </summary>
    static string HandBuilt(string seekHead, string info = "1549A966952AD7B1830F42404D80847465737457418474657374") {
      string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mkv");

      File.WriteAllBytes(path, Convert.FromHexString("1A45DFA38B4282886D6174726F736B6118538067010000000000" + ((seekHead.Length + info.Length) / 2 + 8).ToString("X4") + seekHead + info + "1F43B67583E78100"));
      return path;
    }// End of HandBuilt

    // One 21-byte Seek to the Info right after it, as MKVLib writes them.
    const string FullSeekHead = "114D9B7440154DBB9253AB841549A96653AC88000000000000001B";

    /// <summary>
    /// mkvinfo reads the file on its own, so a wrong Segment size or seek position shows there.
    /// </summary>
    static string MkvInfo(string path) {
      ProcessStartInfo psi = new ProcessStartInfo("mkvinfo", "-a \"" + path + "\"") { RedirectStandardOutput = true };

      psi.Environment["LC_ALL"] = "C.UTF-8";
      Process p = Process.Start(psi);
      string output = p.StandardOutput.ReadToEnd();

      p.WaitForExit();
      Assert.True(p.ExitCode == 0, output);
      Assert.DoesNotMatch("invalid|Unknown element", output);
      Assert.Contains("+ Cluster", output);
      return output;
    }// End of MkvInfo

    static void AssertChapter(MKVLib.chapData c, string title, uint start, uint end) {
      Assert.Equal(title, c.title);
      Assert.Equal(start, c.startTime);
      Assert.Equal(end, c.endTime);
    }// End of AssertChapter

    [Fact]
    public void ReadReturnsTagsInfoChaptersAndCoverArt() {
      MKVLib.MKVTags tags = MKVLib.ReadMKVTags(Path.Combine(data, "full.mkv"));

      Assert.Equal("Tag Name", tags.name);
      Assert.Equal("An Artist", tags.artist);
      Assert.Equal("Drama", tags.genre);
      Assert.Equal("The Show", tags.TVShowName);
      Assert.Equal(2, tags.TVSeason);
      Assert.Equal(5, tags.TVEpisode);
      Assert.Equal("The Episode", tags.TVEpisodeTitle);
      Assert.Equal(3500, tags.duration);
      Assert.Equal("Info Title", tags.title);
      Assert.StartsWith("libebml", tags.MuxApp);
      Assert.StartsWith("mkvmerge", tags.WriteApp);
      Assert.Equal(2, tags.chapters.Length);
      AssertChapter(tags.chapters[0], "Opening", 0, 2000);
      AssertChapter(tags.chapters[1], "Ending", 2000, 3500);
      Assert.Equal("cover.png", tags.coverArt.filename);
      Assert.Equal("image/png", tags.coverArt.mimeType);
      Assert.Equal(File.ReadAllBytes(Path.Combine(data, "cover.png")), tags.coverArt.data);
      Assert.Matches(@"^\d+\.\d+\.\d+\.\d+$", MKVLib.MKVGetVersion());
    }

    [Fact]
    public void ReadDoesNotKeepThePreviousFilesInfo() {
      MKVLib.ReadMKVTags(Path.Combine(data, "full.mkv"));

      MKVLib.MKVTags tags = MKVLib.ReadMKVTags(HandBuilt(FullSeekHead));

      Assert.Equal(0, tags.duration);
      Assert.Null(MKVLib.SegmentUID);
      Assert.Equal("test", tags.WriteApp);
    }

    [Fact]
    public void FilesItCannotHandleRaiseMKVLibException() {
      string text = Path.GetTempFileName();

      File.WriteAllText(text, "not a matroska file\n");
      Assert.Equal("No Segment Element in file.", Assert.Throws<MKVLibException>(() => MKVLib.ReadMKVTags(text)).Message);

      // No SeekHead at all, and a SeekHead too small for even the Seek to a secondary one.
      Assert.Equal("No SeekHead before first cluster", Assert.Throws<MKVLibException>(() => MKVLib.ReadMKVTags(HandBuilt(""))).Message);
      Assert.StartsWith("SeekHead not large enough", Assert.Throws<MKVLibException>(() => MKVLib.WriteMKV(HandBuilt("114D9B748D4DBB8B53AB841549A96653AC8112"), new MKVLib.MKVTags())).Message);

      Assert.Throws<MKVLibException>(() => MKVLib.ReadMKVTags(Path.Combine(data, "full.mkv"), "/nonexistent/debug.log"));
    }

    [Fact]
    public void DebugFileReceivesTheWalkOfTheFile() {
      string file = Copy("full.mkv");
      string readLog = file + ".read.log", writeLog = file + ".write.log";
      MKVLib.MKVTags tags = new MKVLib.MKVTags();

      MKVLib.ReadMKVTags(file, readLog);
      tags.comment = "logged";
      tags.commentToggle = true;
      MKVLib.WriteMKV(file, tags, writeLog);

      foreach (string log in new string[] { File.ReadAllText(readLog), File.ReadAllText(writeLog) }) {
        Assert.Contains("0\tSegment\t40(", log);
        Assert.Contains("1\tSeekHead\t52(", log);
        Assert.Contains("\tInfo\t", log);
      }
      Assert.Contains("Writing out primary seekhead", File.ReadAllText(writeLog));
    }

    [Fact]
    public void WriteAddsTheToggledTagAndKeepsTheOthers() {
      string file = Copy("full.mkv");
      MKVLib.MKVTags tags = new MKVLib.MKVTags();

      tags.IMDB = "tt1";
      tags.IMDBToggle = true;
      MKVLib.WriteMKV(file, tags);

      tags = new MKVLib.MKVTags();
      tags.comment = "A comment";
      tags.commentToggle = true;
      MKVLib.WriteMKV(file, tags);

      tags = MKVLib.ReadMKVTags(file);
      Assert.Equal("A comment", tags.comment);
      Assert.Equal("tt1", tags.IMDB);
      Assert.Equal("Tag Name", tags.name);
      Assert.Equal("An Artist", tags.artist);
      Assert.Equal("The Show", tags.TVShowName);
      Assert.Equal(2, tags.TVSeason);
      Assert.Equal("The Episode", tags.TVEpisodeTitle);
      Assert.Equal(2, tags.chapters.Length);
      Assert.Equal("cover.png", tags.coverArt.filename);

      string info = MkvInfo(file);

      Assert.Contains("Name: MOOD", info);
      Assert.Contains("Name: _STATISTICS_TAGS", info);
    }

    [Fact]
    public void WriteMovesALongerTitleAndWritesOthersInPlace() {
      string file = Copy("full.mkv");

      MKVLib.ReadMKVTags(file);

      byte[] segmentUID = (byte[])MKVLib.SegmentUID.Clone();
      long date = MKVLib.date;

      // "Info Titlé" has as many characters as "Info Title" but one more byte. "Shir" is 1 byte
      // shorter than "Shirt", too few for a Void after it, so it moves too.
      foreach (string name in new string[] { "Info Titlé", "Short", "Shirt", "Shir" }) {
        MKVLib.MKVTags tags = new MKVLib.MKVTags();

        tags.name = name;
        tags.nameToggle = true;
        MKVLib.WriteMKV(file, tags);

        tags = MKVLib.ReadMKVTags(file);
        Assert.Equal(name, tags.title);
        Assert.Equal(name, tags.name);
        Assert.Equal(3500, tags.duration);
        Assert.Equal(segmentUID, MKVLib.SegmentUID);
        Assert.Equal(date, MKVLib.date);
        Assert.Contains("Title: " + name, MkvInfo(file));
      }

      // An Info with the Title "Hand built" and no Duration takes a shorter title in place.
      file = HandBuilt(FullSeekHead, "1549A966A22AD7B1830F42404D808474657374574184746573747BA98A48616E64206275696C74");

      MKVLib.MKVTags hand = new MKVLib.MKVTags();

      hand.name = "Hand";
      hand.nameToggle = true;
      MKVLib.WriteMKV(file, hand);
      Assert.Contains("Title: Hand\n", MkvInfo(file));
    }

    [Fact]
    public void WriteAddsAndRemovesCoverArtAndKodiNFO() {
      string file = Copy("plain.mkv");
      MKVLib.MKVTags tags = new MKVLib.MKVTags();
      byte[] nfo = System.Text.Encoding.UTF8.GetBytes("<movie><title>NFO</title></movie>");

      tags.coverArt = new MKVLib.coverData { filename = "cover.png", mimeType = "image/png", data = File.ReadAllBytes(Path.Combine(data, "cover.png")) };
      tags.KodiNFO = new MKVLib.coverData { filename = "kodi-metadata", mimeType = "text/xml", data = nfo };
      tags.coverArtToggle = tags.KodiNFOToggle = true;
      MKVLib.WriteMKV(file, tags);

      MKVLib.MKVTags read = MKVLib.ReadMKVTags(file);

      Assert.Equal(tags.coverArt.data, read.coverArt.data);
      Assert.Equal("image/png", read.coverArt.mimeType);
      Assert.Equal(nfo, read.KodiNFO.data);
      MkvInfo(file);

      // A new Kodi NFO replaces the old one and keeps the untoggled cover art.
      tags.KodiNFO.data = new byte[] { 60, 62 };
      tags.coverArtToggle = false;
      MKVLib.WriteMKV(file, tags);

      read = MKVLib.ReadMKVTags(file);
      Assert.Equal(tags.KodiNFO.data, read.KodiNFO.data);
      Assert.Equal("cover.png", read.coverArt.filename);

      // Removing the cover art keeps the Kodi NFO, and removing that too removes the Attachments.
      tags = new MKVLib.MKVTags();
      tags.coverArtToggle = true;
      MKVLib.WriteMKV(file, tags);

      read = MKVLib.ReadMKVTags(file);
      Assert.Null(read.coverArt.data);
      Assert.Equal(new byte[] { 60, 62 }, read.KodiNFO.data);

      tags.coverArtToggle = false;
      tags.KodiNFOToggle = true;
      MKVLib.WriteMKV(file, tags);

      read = MKVLib.ReadMKVTags(file);
      Assert.Null(read.KodiNFO.data);
      Assert.DoesNotContain("Attachments", MkvInfo(file));
    }

    [Fact]
    public void WriteReplacesAndDeletesChapters() {
      string file = Copy("full.mkv");
      MKVLib.MKVTags tags = new MKVLib.MKVTags();
      string longTitle = new string('L', 100);

      tags.chapters = new MKVLib.chapData[] {
        new MKVLib.chapData { title = "One", startTime = 0, endTime = 1000 },
        new MKVLib.chapData { title = longTitle, startTime = 1000, endTime = 2500 },
        new MKVLib.chapData { title = "Three", startTime = 2500, endTime = 3500 }
      };
      tags.chaptersToggle = true;
      MKVLib.WriteMKV(file, tags);

      MKVLib.MKVTags read = MKVLib.ReadMKVTags(file);

      Assert.Equal(3, read.chapters.Length);
      AssertChapter(read.chapters[0], "One", 0, 1000);
      AssertChapter(read.chapters[1], longTitle, 1000, 2500);
      AssertChapter(read.chapters[2], "Three", 2500, 3500);
      Assert.Equal("Tag Name", read.name);
      MkvInfo(file);

      tags.chapters = new MKVLib.chapData[0];
      MKVLib.WriteMKV(file, tags);

      read = MKVLib.ReadMKVTags(file);
      Assert.Null(read.chapters);
      Assert.Equal("cover.png", read.coverArt.filename);
      Assert.DoesNotContain("Chapters", MkvInfo(file));

      // New chapters go last in the file. Their element is 129 bytes, with a 1-byte size field, and
      // is replaced again.
      tags.chapters = new MKVLib.chapData[] { new MKVLib.chapData { title = new string('M', 62), startTime = 0, endTime = 1000 } };
      MKVLib.WriteMKV(file, tags);
      MKVLib.WriteMKV(file, tags);

      AssertChapter(MKVLib.ReadMKVTags(file).chapters[0], tags.chapters[0].title, 0, 1000);
      MkvInfo(file);
    }

    [Fact]
    public void WriteUsesASecondarySeekHeadWhenThePrimaryIsFull() {
      string file = HandBuilt(FullSeekHead);
      MKVLib.MKVTags tags = new MKVLib.MKVTags();

      // With no Void to take it, the Info with the new title goes past the Cluster.
      tags.name = "Hand built";
      tags.nameToggle = true;
      tags.comment = "A comment";
      tags.commentToggle = true;
      tags.chapters = new MKVLib.chapData[] { new MKVLib.chapData { title = "Only", startTime = 0, endTime = 1000 } };
      tags.chaptersToggle = true;
      tags.coverArt = new MKVLib.coverData { filename = "cover.png", mimeType = "image/png", data = File.ReadAllBytes(Path.Combine(data, "cover.png")) };
      tags.coverArtToggle = true;
      MKVLib.WriteMKV(file, tags);

      tags = new MKVLib.MKVTags();
      tags.artist = "An Artist";
      tags.artistToggle = true;
      MKVLib.WriteMKV(file, tags);

      MKVLib.MKVTags read = MKVLib.ReadMKVTags(file);

      Assert.Equal("A comment", read.comment);
      Assert.Equal("An Artist", read.artist);
      AssertChapter(read.chapters[0], "Only", 0, 1000);
      Assert.Equal("cover.png", read.coverArt.filename);
      Assert.Equal("Hand built", read.title);
      Assert.Equal("test", read.WriteApp);
      Assert.Contains("Attachments", MkvInfo(file));

      // The 36-byte Void is 1 byte short of holding the new Info and a Void after it. With that
      // Void, the primary holds three Seeks besides the one to a secondary: the fourth goes to a
      // secondary seek head.
      file = HandBuilt("114D9B7440154DBB9253AB841549A96653AC88000000000000003FECA2" + new string('0', 68));
      tags.name = "Hand";
      tags.nameToggle = true;
      tags.chapters = new MKVLib.chapData[] { new MKVLib.chapData { title = "Only", startTime = 0, endTime = 1000 } };
      tags.chaptersToggle = true;
      tags.coverArt = new MKVLib.coverData { filename = "cover.png", mimeType = "image/png", data = new byte[] { 1 } };
      tags.coverArtToggle = true;
      MKVLib.WriteMKV(file, tags);

      read = MKVLib.ReadMKVTags(file);
      Assert.Equal("Hand", read.title);
      AssertChapter(read.chapters[0], "Only", 0, 1000);
      Assert.Equal("cover.png", read.coverArt.filename);
      MkvInfo(file);
    }
  }// End of MKVLibTests
}// End of MKVLibTests namespace
