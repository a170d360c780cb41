/*
 * Reads and rewrites metadata in a Matroska (EBML) file in place, leaving the media data alone.
 * Reading walks top-level elements through GetID and a table of handler delegates until the first
 * Cluster, noting where Segment, SeekHead and Info lie and, from Seek entries, where Tags,
 * Attachments, Chapters and others sit; FillTags then decodes them. Writing reads first, fills
 * unset fields from the file, rebuilds Info, Tags, Attachments and Chapters in their old space, in
 * a Void or at the end of the file, grows the Segment, then rebuilds the SeekHeads. All state is
 * static and reset by OpenFile.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

// This Library of C# Code will help you read and write tag data in a MKV File

// Also works with Album Art

// Also Works with Chapters

// Also Works with TV Show type Tags

// Also supports Kodi NFO Attachments

// Also includes tag writing support

namespace MKVLibrary {
  public class MKVLib {
    #region square box structs
    /// <summary>
    /// Extent of a Void element: offset is its ID byte and len covers ID, size field and payload.
    /// WriteData picks one of these, searching from the newest, when a rebuilt Info needs a new
    /// home.
    /// </summary>
    struct voidSegment {
      public long offset;
      public long len;
    };

    /// <summary>
    /// One entry of backTrace per element being handled. Segment and SeekHead read offset from the
    /// last entry to learn where their own header starts; CRC is set false everywhere in this code.
    /// </summary>
    struct stackElement {
      public string ID;
      public long len;

      public long offset;
      public bool CRC;

      public stackElement(string i, long l, long o, bool b) {
        ID = i;
        len = l;
        offset = o;
        CRC = b;
      }// End of stackElement constructor
    }// end of stackElement

    /// <summary>
    /// Pairs a byte count of the primary seek list with the Seek ID whose entry that count includes
    /// (0 for the header alone), so CreatePrimarySeekHead can pop back to the last length that
    /// fits.
    /// </summary>
    struct elemWrittenStackElement {
      public int len;
      public long elemID;

      public elemWrittenStackElement(int i, long l) {
        len = i;
        elemID = l;
      }// End of elemWrittenStackElement constructor
    }// end of elemWrittenStackElement
    #endregion

    #region external structs

    /// <summary>
    /// Caller-facing tag set with one toggle per value; the Tags element only carries toggled
    /// fields, and MergeTags toggles the fields it copies from the file. FillTags sets TVSeason,
    /// TVEpisode and trackNumber to -1 when absent, and CreateNameValue drops a "-1" value.
    /// </summary>
    public struct MKVTags {
      public string name;
      public string artist;
      public string director;
      public string producer;
      public string album;
      public string albumArtist;
      public string grouping;
      public string TVShowName;
      public int TVSeason;
      public int TVEpisode;
      public string TVEpisodeTitle;
      public string screenWriter;
      public string studio;
      public string comment;
      public string genre;
      public string releaseDate;
      public string kind;
      public string description;
      public string longDescription;
      public string contentRating;
      public string sortName;
      public string copyright;
      public string encodingTool;
      public string encodedBy;
      public string IMDB;
      public string keywords;
      public int trackNumber;
      public long duration;
      public chapData[] chapters;
      public coverData coverArt;
      public coverData KodiNFO;
      public string MuxApp;
      public string WriteApp;
      public string title;

      /// <summary>
      /// chaptersToggle, coverArtToggle and KodiNFOToggle decide whether WriteData touches Chapters
      /// or Attachments at all; the other toggles gate single SimpleTags.
      /// </summary>
      public bool nameToggle;
      public bool artistToggle;
      public bool directorToggle;
      public bool producerToggle;
      public bool screenwriterToggle;
      public bool studioToggle;
      public bool commentToggle;
      public bool genreToggle;
      public bool releaseDateToggle;
      public bool kindToggle;
      public bool descriptionToggle;
      public bool longDescriptionToggle;
      public bool contentRatingToggle;
      public bool sortNameToggle;
      public bool copyrightToggle;
      public bool encodingToolToggle;
      public bool encodedByToggle;
      public bool IMDBToggle;
      public bool keywordsToggle;
      public bool chaptersToggle;
      public bool coverArtToggle;
      public bool albumToggle;
      public bool albumArtistToggle;
      public bool groupingToggle;
      public bool TVShowNameToggle;
      public bool TVSeasonToggle;
      public bool TVEpisodeToggle;
      public bool TVEpisodeTitleToggle;
      public bool KodiNFOToggle;
      public bool trackNumberToggle;
    }; // End of MKVTags Struct

    /// <summary>
    /// startTime and endTime hold the file's chapter time divided by 1,000,000 (milliseconds for
    /// Matroska's nanosecond chapter times); CreateChapters multiplies back. A UID of 0 is replaced
    /// by a random one when chapters are written.
    /// </summary>
    public struct chapData {
      public string title;
      public uint startTime;
      public uint endTime;
      public ulong UID;
    };

    /// <summary>
    /// One attachment. A null data means none; GetCoverArt and GetKodiNFO return a default instance
    /// when nothing matches, and AddAttachment writes nothing unless filename, mimeType and data
    /// are all set.
    /// </summary>
    public struct coverData {
      public string filename;
      public string mimeType;
      public byte[] data;
    };
    #endregion

    #region tag parsing structs
    /// <summary>
    /// Only TargetType is used when decoding names. A nonzero UID makes ReadTag keep the whole Tag
    /// as raw bytes instead of decoding it.
    /// </summary>
    struct targetData {
      public uint TargetTypeValue;
      public string TargetType;
      public uint TagTrackUID;
      public uint TagEditionUID;
      public uint TagChapterUID;
      public uint TagAttachmentUID;
    };

    /// <summary>
    /// One SimpleTag's name and string. After ReadTag, tagName may carry the Tag's TargetType as a
    /// prefix, such as "EPISODE.TITLE", and unknown pairs are written back under that whole name.
    /// </summary>
    struct tagData {
      public string tagName;
      public string tagString;

      public tagData(string n, string s) {
        tagName = n;
        tagString = s;
      }
    };

    /// <summary>
    /// One SimpleTag to emit inside a target group; CreateComplexTag writes it only when toggle is
    /// true and CreateNameValue accepts the value.
    /// </summary>
    struct complexTag {
      public string tagName;
      public string tagValue;
      public bool toggle;

      public complexTag(string n, string v, bool t) {
        tagName = n;
        tagValue = v;
        toggle = t;
      }
    };
    #endregion

    #region Member Variables
    const string Version = "1.0.15.0";

    /// <summary>
    /// Debug log opened by the public calls; every write to it is guarded by debugging.
    /// </summary>
    static StreamWriter debugFile = null;

    static Boolean debugging = false;

    /// <summary>
    /// Set by SeekID and consumed by the next SeekPosition. Seek clears it, so a Seek with no
    /// SeekID matches no case in SeekPosition.
    /// </summary>
    static long lastSeekID = 0;

    /// <summary>
    /// segmentOffset is where the Segment ID begins; segmentDataOffset is its first payload byte,
    /// the base every Seek position is relative to; segmentLength is the payload size, clamped to
    /// the file.
    /// </summary>
    static long segmentOffset = -1;
    static long segmentLength = 0;
    static long segmentDataOffset = -1;

    /// <summary>
    /// Absolute offset of the first SeekHead met in the scan, and of the SeekHead that a Seek entry
    /// points to.
    /// </summary>
    static long seekHeadOffset = -1;
    static long secondarySeekHeadOffset = -1;

    /// <summary>
    /// Absolute file offsets of each element's ID, -1 when unknown. Most come from Seek entries via
    /// SeekPosition; Info's is also set by Info and WriteInfo, and ReplaceBlock moves the ones
    /// passed to it when it appends a block.
    /// </summary>
    static long chaptersOffset = -1;
    static long clustersOffset = -1;
    static long segmentInfoOffset = -1;
    /// <summary>
    /// Position of the Title's size field, set by Title, so WriteString can rewrite the size and
    /// text in place.
    /// </summary>
    static long titleOffset = -1;
    static long tracksOffset = -1;
    static long attachmentsOffset = -1;
    /// <summary>
    /// Bytes of ID plus size field of the element GetID read last. Handlers subtract it from the
    /// stream position to find their header start, so it must be used before any further GetID
    /// call.
    /// </summary>
    static long IDPlusLen = 0;
    static long tagsOffset = -1;
    static long cuesOffset = -1;

    /// <summary>
    /// Voids seen during the scan or written by CreateVoid, in the order they were met.
    /// </summary>
    static List<voidSegment> voids = new List<voidSegment>();

    /// <summary>
    /// Default when Info carries no TimecodeScale; FillTags multiplies the raw duration by it.
    /// </summary>
    static long timecodeScale = 1000000;
    /// <summary>
    /// Nesting depth printed at the start of each debug line.
    /// </summary>
    static int dumpLevel = 0;
    static string writingApp;
    static string muxingApp;
    static string title;

    /// <summary>
    /// Raw Info duration in timecode ticks. durationLength is the width of the float read, 4 or 8,
    /// or 0 when the file had none, so WriteInfo and WriteDuration write back the same width or
    /// skip it.
    /// </summary>
    public static double duration = 0;
    public static int durationLength = 0;

    /// <summary>
    /// Raw Date integer from Info; 0 means none was read and WriteInfo then omits it.
    /// </summary>
    public static long date = 0;

    /// <summary>
    /// Edition UID read by GetChapters and reused by CreateChapters, which draws a random one when
    /// it is 0.
    /// </summary>
    public static ulong ChapterEditionUID = 0;

    /// <summary>
    /// Set only when the file's SegmentUID has exactly 16 bytes; WriteInfo writes it back when set.
    /// </summary>
    public static byte[] SegmentUID = null;

    static Boolean NoSecondarySeekNeeded = false;
    static Boolean tagsWritten = false;
    static Boolean chaptersWritten = false;
    static Boolean clustersWritten = false;
    static Boolean segmentInfoWritten = false;
    static Boolean tracksWritten = false;
    static Boolean attachmentsWritten = false;
    static Boolean cuesWritten = false;
    /// <summary>
    /// Set by Cluster to stop the scanning loops.
    /// </summary>
    static Boolean readComplete = false;

    static LinkedList<stackElement> backTrace = new LinkedList<stackElement>();
    /// <summary>
    /// Reader and writer are separate FileStreams on the same file, each with a 1-byte buffer, and
    /// bw is flushed at several points; br rereads headers right after bw rewrites them, e.g.
    /// PutDataSize reads the old field through br at bw's position.
    /// </summary>
    static BinaryReader br = null;
    static BinaryWriter bw = null;
    /// <summary>
    /// rand draws attachment UIDs; r is created on first use by GenerateRandomLong for chapter and
    /// edition UIDs.
    /// </summary>
    static System.Random rand = new Random(Environment.TickCount);
    static UTF8Encoding encoding = new UTF8Encoding();
    static System.Random r = null;
    /// <summary>
    /// coverData for each AttachedFile found by GetAttachments, in file order.
    /// </summary>
    static ArrayList attachments = new ArrayList();
    #endregion

    #region ebml elements
    /// <summary>
    /// Table row: hex ID, a name for debug lines, and the index of its handler in
    /// ProcessorFunctions.
    /// </summary>
    struct MKElement {
      public string ID;
      public string FriendlyName;
      public EPIndex processor;

      public MKElement(string i, string fn, EPIndex ep) {
        ID = i;
        FriendlyName = fn;
        processor = ep;
      }
    };

    /// <summary>
    /// Result of GetID. ID is the hex text of the ID bytes, offset is where the ID starts, len is
    /// the payload size, and IDLen and dsLen are the widths of the ID and size field, so the
    /// element spans IDLen + dsLen + len bytes.
    /// </summary>
    struct MKID {
      public string ID;
      public long offset;
      public long len;
      public int IDLen;
      public int dsLen;

      public MKID(string i, long o, long l, int idl, int d) {
        ID = i;
        offset = o;
        len = l;
        IDLen = idl;
        dsLen = d;
      }
    };

    #region element header strings
    /// <summary>
    /// IDs handled during the scan; any other ID, Tracks, Tags and Chapters included, is skipped
    /// whole, so those offsets come only from Seek entries. GetID formats each byte with "X", which
    /// drops a leading zero, and every key here is built from bytes of 0x10 or more, so each
    /// matches GetID's text.
    /// </summary>
    static Dictionary<string, MKElement> Elements = new Dictionary<string, MKElement>() {
      {"1A45DFA3", new MKElement("1A45DFA3", "EBML", EPIndex.SkipElement) },   // EBML
       {"EC", new MKElement("EC", "Void", EPIndex.Void) },              // Void
       {"1549A966", new MKElement("1549A966", "Info", EPIndex.Info) },            // Info
       {"4489", new MKElement("4489", "Duration", EPIndex.Duration) },            // Duration
       {"2AD7B1", new MKElement("2AD7B1", "TimecodeScale", EPIndex.TimecodeScale) },      // TimecodeScale
       {"4D80", new MKElement("4D800", "Muxing App", EPIndex.MuxApp) },           // Muxing App
       {"5741", new MKElement("5741", "WritingApp", EPIndex.WriteApp) },            // Writing App
       {"4461", new MKElement("4461", "Date", EPIndex.Date) },              // Date
       {"7BA9", new MKElement("7BA9", "Title", EPIndex.Title) },             // Title
       {"73A4", new MKElement("73A4", "SegmentUID", EPIndex.SegUID) },          // SegmentUID
       {"18538067", new MKElement("18538067", "Segment", EPIndex.Segment) },       // Segment
       {"4DBB", new MKElement("4DBB", "Seek", EPIndex.Seek) },              // Seek
       {"114D9B74", new MKElement("114D9B74", "SeekHead", EPIndex.SeekHead) },       // SeekHead
       {"53AB", new MKElement("53AB", "SeekID", EPIndex.SeekID) },            // SeekID
       {"53AC", new MKElement("53AC", "SeekPosition", EPIndex.SeekPosition) },      // SeekPosition
       {"1F43B675", new MKElement("1F43B675", "Cluster", EPIndex.Cluster) }        // Cluster
    };
    #endregion
    /// <summary>
    /// Index into ProcessorFunctions; Max sizes the array.
    /// </summary>
    private enum EPIndex {
      ProcessSubElements = 0,    // Default element handler
      SkipElement,    // Default element skipper
      Void,
      Segment,
      SeekHead,
      Seek,
      SeekID,
      SeekPosition,
      Cluster,
      Info,
      TimecodeScale,
      Duration,
      MuxApp,
      WriteApp,
      Date,
      Title,
      SegUID,
      Max
    }

    /// <summary>
    /// Each handler gets the payload size with the stream just past the size field, and must leave
    /// the stream at the element's end or set readComplete.
    /// </summary>
    delegate void ElementProcessor(long len);
    static ElementProcessor[] ProcessorFunctions = new ElementProcessor[(int)EPIndex.Max];

    /// <summary>
    /// CreateTags appends listOfTags after the rebuilt tags; CreateSimpleTags writes
    /// listOfUnknownTags back under the untargeted Tag.
    /// </summary>
    static List<byte[]> listOfTags = new List<byte[]>();
    static List<tagData> listOfUnknownTags = new List<tagData>();
    #endregion

    /// <summary>
    /// Binds each EPIndex value to its handler once, before any public call runs.
    /// </summary>
    static MKVLib() {
      ProcessorFunctions[(int)EPIndex.ProcessSubElements] = new ElementProcessor(ProcessSubElements);
      ProcessorFunctions[(int)EPIndex.SkipElement] = new ElementProcessor(SkipElement);
      ProcessorFunctions[(int)EPIndex.Void] = new ElementProcessor(Void);
      ProcessorFunctions[(int)EPIndex.Segment] = new ElementProcessor(Segment);
      ProcessorFunctions[(int)EPIndex.Info] = new ElementProcessor(Info);
      ProcessorFunctions[(int)EPIndex.TimecodeScale] = new ElementProcessor(TimecodeScale);
      ProcessorFunctions[(int)EPIndex.Duration] = new ElementProcessor(Duration);
      ProcessorFunctions[(int)EPIndex.MuxApp] = new ElementProcessor(MuxApp);
      ProcessorFunctions[(int)EPIndex.WriteApp] = new ElementProcessor(WriteApp);
      ProcessorFunctions[(int)EPIndex.Date] = new ElementProcessor(Date);
      ProcessorFunctions[(int)EPIndex.Title] = new ElementProcessor(Title);
      ProcessorFunctions[(int)EPIndex.SegUID] = new ElementProcessor(SegUID);
      ProcessorFunctions[(int)EPIndex.SeekHead] = new ElementProcessor(SeekHead);
      ProcessorFunctions[(int)EPIndex.Seek] = new ElementProcessor(Seek);
      ProcessorFunctions[(int)EPIndex.SeekID] = new ElementProcessor(SeekID);
      ProcessorFunctions[(int)EPIndex.SeekPosition] = new ElementProcessor(SeekPosition);
      ProcessorFunctions[(int)EPIndex.Cluster] = new ElementProcessor(Cluster);
    }// End of static constructor

    #region public interface
    /// <summary>
    /// Reads tags without opening a writer. A non-empty dfn opens a debug log there; if it cannot
    /// be opened, RaiseCustomException throws, so the call fails. Errors in the file surface as
    /// exceptions after the streams are closed.
    /// </summary>
    public static MKVTags ReadMKVTags(string filename, string dfn = "") {
      MKVTags tags;

      if (dfn != "") {
        try {
          debugFile = new StreamWriter(dfn);
          debugging = true;
        } catch (System.Exception e) {
          RaiseCustomException("Could not open " + dfn + " as a debug file: " + e.Message + ", debugging disabled.");
        }
      } else
        debugging = false;

      // Cleared here as well as in OpenFile, so values from an earlier call never show up in this
      // result.
      attachments = new ArrayList();
      listOfTags = new List<byte[]>();
      listOfUnknownTags = new List<tagData>();

      // The reader and the debug file are closed even when parsing throws. br is cleared first, so
      // a failed open does not close a stale reader left from the last call.
      try {
        br = null;
        tags = OpenFile(filename, true);
      } finally {
        if (br != null)
          br.Close();

        if (debugging)
          debugFile.Close();
      }

      // Read calls never open bw, so this only reaches a writer left from an earlier WriteMKV.
      if (bw != null)
        bw.Close();

      return tags;
    }// End of ReadMKVTags

    /// <summary>
    /// Writes tags into the file in place and returns true; failures come as exceptions. The file
    /// is read first with a writer open, values the caller did not toggle are filled in from the
    /// file by MergeTags, and WriteData then rewrites the blocks.
    /// </summary>
    public static Boolean WriteMKV(string filename, MKVTags tags, string dfn = "") {
      MKVTags fileTags;

      if (dfn != "") {
        try {
          debugFile = new StreamWriter(dfn);
          debugging = true;
        } catch (System.Exception e) {
          RaiseCustomException("Could not open " + dfn + " as a debug file: " + e.Message + ", debugging disabled.");
        }
      } else
        debugging = false;

      attachments = new ArrayList();

      // The streams and the debug file are closed even when reading or writing throws.
      try {
        fileTags = OpenFile(filename, false);

        // tags is a by-value parameter, so the merge changes this call's copy and not the caller's
        // struct.
        MergeTags(ref tags, fileTags);

        WriteData(tags);
      } finally {
        if (br != null)
          br.Close();

        if (bw != null)
          bw.Close();

        if (debugging)
          debugFile.Close();
      }

      return true;
    }// End of WriteMKV

    public static string MKVGetVersion() {
      return Version;
    }// End of MKVGetVersion
    #endregion

    #region ElementProcessors
    /// <summary>
    /// Moves past the payload without reading it.
    /// </summary>
    static void SkipElement(long len) {
      br.BaseStream.Seek(len, SeekOrigin.Current);
    }// End of SkipElement

    /// <summary>
    /// Example: a Void with a 1-byte ID, 1-byte size and 10 payload bytes at offset 100 is entered
    /// at 102, so it is recorded as offset 100 and len 12.
    /// </summary>
    static void Void(long len) {
      if (debugging)
        debugFile.WriteLine(dumpLevel + "\tVoid\t" + dah(br.BaseStream.Position - IDPlusLen) + "\t" + dah(len + IDPlusLen));

      voidSegment vs;
      vs.offset = br.BaseStream.Position - IDPlusLen;
      vs.len = len + IDPlusLen;
      voids.Add(vs);
      br.BaseStream.Seek(len, SeekOrigin.Current);
    }// End of Void

    /// <summary>
    /// Handles the children of an element whose payload is len bytes, until the stream reaches the
    /// payload end or a Cluster sets readComplete. Each child sits on backTrace while its handler
    /// runs so the handler can find its own header.
    /// </summary>
    static void ProcessSubElements(long len) {
      long pos = br.BaseStream.Position + len;

      dumpLevel++;

      while (br.BaseStream.Position < pos && readComplete == false) {
        MKElement me;
        MKID mki = GetID();
        ElementProcessor ep;

        stackElement se = new stackElement(mki.ID, mki.len, mki.offset, false);

        backTrace.AddLast(se);

        if (Elements.TryGetValue(mki.ID, out me))
          ep = ProcessorFunctions[(int)me.processor];
        else {
          if (debugging)
            debugFile.WriteLine(dumpLevel + "\t" + IDToString(mki.ID) + "\t" + dah(mki.offset) + "\t" + dah(mki.len + IDPlusLen));

          // Children with no table entry are skipped whole.
          ep = ProcessorFunctions[(int)EPIndex.SkipElement];
        }

        ep(mki.len);

        backTrace.RemoveLast();
      }// End of while

      dumpLevel--;
    }// End of ProcessSubElements

    /// <summary>
    /// Only the first Segment fixes the offsets; its children are walked either way.
    /// </summary>
    static void Segment(long len) {
      if (segmentDataOffset == -1) {
        segmentDataOffset = br.BaseStream.Position;

        stackElement se = backTrace.Last.Value;

        segmentOffset = se.offset;

        // element length check is here to check element for corrupt length fields
        if (len > br.BaseStream.Length) {
          if (debugging)
            debugFile.WriteLine(dumpLevel + "\tSegment\t" + dah(segmentOffset) + "\t" + dah(se.len + IDPlusLen) + "Error: the segment length is greater than the file length");

          // A size larger than the file is cut to the bytes left after the header, so the walk and
          // later checks stay inside the file.
          len = br.BaseStream.Length - br.BaseStream.Position;
        }// End of if - check segment element size for corruption

        segmentLength = len;

        if (debugging)
          debugFile.WriteLine(dumpLevel + "\tSegment\t" + dah(segmentOffset) + "\t" + dah(se.len + IDPlusLen));
      }// End of if - save segment's data offset

      ProcessSubElements(len);
    }// End of Segment

    static void Info(long len) {
      if (debugging)
        debugFile.WriteLine(dumpLevel + "\tInfo\t" + dah(br.BaseStream.Position - IDPlusLen) + "\t" + dah(len + IDPlusLen));

      // Offset of the Info ID, found by stepping back over the header GetID just read.
      segmentInfoOffset = br.BaseStream.Position - IDPlusLen;
      ProcessSubElements(len);
    }// End of Info

    static void TimecodeScale(long len) {
      timecodeScale = ReadNumber(len);
    }// End of TimecodeScale

    /// <summary>
    /// Reads the big-endian float stored in Info, reversing its bytes into the order BitConverter
    /// reads. A length of 4 is read as a float and any other length as an 8-byte double;
    /// durationLength keeps the width for writing back.
    /// </summary>
    static void Duration(long len = 0) {
      byte[] ba8 = new byte[8];
      byte[] baOut = new byte[8];

      durationLength = (int)len;

      if (len == 4) {
        byte[] ba4 = new byte[4];

        ba4 = br.ReadBytes(4);

        baOut[0] = ba4[3];
        baOut[1] = ba4[2];
        baOut[2] = ba4[1];
        baOut[3] = ba4[0];

        duration = BitConverter.ToSingle(baOut, 0);
      } else {
        ba8 = br.ReadBytes(8);

        baOut[0] = ba8[7];
        baOut[1] = ba8[6];
        baOut[2] = ba8[5];
        baOut[3] = ba8[4];
        baOut[4] = ba8[3];
        baOut[5] = ba8[2];
        baOut[6] = ba8[1];
        baOut[7] = ba8[0];

        duration = BitConverter.ToDouble(baOut, 0);
      }// End of else - duration is 8 byte length
    }// End of Duration

    static void MuxApp(long len) {
      muxingApp = ReadString(len);
    }// End of MuxApp

    static void WriteApp(long len) {
      writingApp = ReadString(len);
    }// End of WriteApp

    static void Date(long len) {
      date = ReadNumber(len);
    }// End of Date

    static void Title(long len) {
      // GetDataSizeLength(len) is the width of a minimal size field for len, so titleOffset points
      // at the Title's size field when the file used the minimal width.
      titleOffset = br.BaseStream.Position - GetDataSizeLength(len);
      title = ReadString(len);
    }// End of Title

    static void SegUID(long len) {
      // Only a 16-byte UID is kept.
      if (len == 16)
        SegmentUID = br.ReadBytes(16);
    }// End of SegUID

    static void SeekHead(long len) {
      // Only the first SeekHead's offset is kept; later ones only have their Seek entries read.
      if (seekHeadOffset == -1) {
        stackElement se = backTrace.Last.Value;

        seekHeadOffset = se.offset;

        if (debugging)
          debugFile.WriteLine(dumpLevel + "\tSeekHead\t" + dah(se.offset) + "\t" + dah(se.len + IDPlusLen));

      }// End of if - This is the first SeekHead
      ProcessSubElements(len);
    }// End of SeekHead

    static void Seek(long len) {
      // Cleared so a Seek without a SeekID cannot reuse the previous one's ID.
      lastSeekID = 0;

      if (debugging)
        debugFile.WriteLine(dumpLevel + "\tSeek\t" + dah(br.BaseStream.Position - 3) + "\t" + dah(len + IDPlusLen));

      ProcessSubElements(len);
    }// End of Seek

    static void SeekID(long len) {
      long pos = br.BaseStream.Position - 3;

      // The SeekID bytes are read as a big-endian number; for example 15 49 A9 66 gives 357149030,
      // which SeekPosition files under segmentInfoOffset.
      lastSeekID = ReadNumber(len);

      if (debugging)
        debugFile.WriteLine(dumpLevel + "\tSeekID\t" + dah(pos) + "\t" + dah(len + IDPlusLen) + "\tID: " + SeekIDToString(lastSeekID));
    }// End of SeekID

    /// <summary>
    /// Formats a Seek ID for debug lines as hex plus a label, e.g. 357149030 gives "0X1549A966
    /// (Info)". IDToString parses the label back out of it.
    /// </summary>
    static string SeekIDToString(long seekID) {
      switch (seekID) {
        case 22337:
          return "0X" + seekID.ToString("X") + " (Writing App)";
        case 31657:
          return "0X" + seekID.ToString("X") + " (Title)";
        case 17505:
          return "0X" + seekID.ToString("X") + " (Date UTC)";
        case 19840:
          return "0X" + seekID.ToString("X") + " (Muxing App)";
        case 29604:
          return "0X" + seekID.ToString("X") + " (Segment UID)";
        case 272869232:
          return "0X" + seekID.ToString("X") + " (Chapters)";
        case 290298740:
          return "0X" + seekID.ToString("X") + " (Seek)";
        case 307544935:
          return "0X" + seekID.ToString("X") + " (Tags)";
        case 357149030:
          return "0X" + seekID.ToString("X") + " (Info)";
        case 374648427:
          return "0X" + seekID.ToString("X") + " (Tracks)";
        case 423732329:
          return "0X" + seekID.ToString("X") + " (Attachments)";
        case 475249515:
          return "0X" + seekID.ToString("X") + " (Cues)";
        case 524531317:
          return "0X" + seekID.ToString("X") + " (Clusters)";
        default:
          return "0X" + seekID.ToString("X") + " (Unknown)";
      }// End of switch
    }// End of SeekIDString

    /// <summary>
    /// Turns an element's hex ID into the label from SeekIDToString, e.g. "1549A966" gives "Info"
    /// and an unlisted ID gives "Unknown"; text that does not parse as hex gives "Invalid ID: "
    /// followed by the text.
    /// </summary>
    static string IDToString(string ID) {
      {
        long value;

        if (long.TryParse(ID, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.CurrentCulture, out value)) {
          string str = SeekIDToString(value);
          int start = str.IndexOf("(");

          if (start != -1) {
            str = str.Substring(start + 1, str.Length - start - 2);
            return str;
          } else
            return "Invalid ID: " + ID;
        } else
          return "Invalid ID: " + ID;
      }
    }// End of IDtoString

    static void SeekPosition(long len) {
      // Positions are relative to the Segment's payload, so one found before any Segment cannot be
      // resolved.
      if (segmentDataOffset == -1)
        RaiseCustomException("Seek found before Segment Element");

      long pos = br.BaseStream.Position - 3;

      // Seek positions may be stored in 1 to 8 bytes; ReadNumber reads the stored width.
      long value = ReadNumber(len);

      // A broken mkv with a seek position beyond the segment
      if (value > segmentLength)
        return;


      // Example: with segmentDataOffset 52 and a stored position 4096, the element's ID is at file
      // offset 4148.
      long rv = value + segmentDataOffset;

      if (debugging)
        debugFile.WriteLine(dumpLevel + "\tSeek Position\t" + dah(pos) + "\t" + dah(len + IDPlusLen) + "\t" + dah(rv));

      // A later Seek for the same ID overwrites the earlier one; IDs not listed here are ignored.
      switch (lastSeekID) {
        case (290298740):   // Secondary SeekHead
          secondarySeekHeadOffset = rv;
          break;
        case (357149030):   // Segment Offset
          segmentInfoOffset = rv;
          break;
        case (374648427):   // Tracks Offset
          tracksOffset = rv;
          break;
        case (423732329):   // Attachment Offset
          attachmentsOffset = rv;
          break;
        case (307544935):   // Tags Offset
          tagsOffset = rv;
          break;
        case (475249515):   // Cues Offset
          cuesOffset = rv;
          break;
        case (272869232):   // Chapters Offset
          chaptersOffset = rv;
          break;
        case (524531317):   // Clusters Offset
          clustersOffset = rv;
          break;
      }// End of switch
    }// End of SeekPosition

    /// <summary>
    /// The first Cluster ends the scan; later elements are reached only through Seek entries. A
    /// file with no SeekHead by then raises, as RewriteSeekHead needs one.
    /// </summary>
    static void Cluster(long len) {
      if (seekHeadOffset == -1)
        RaiseCustomException("No SeekHead before first cluster");

      readComplete = true;
    }// End of Cluster

    #endregion

    /// <summary>
    /// Debug formatting: decimal then hex of at least four digits, e.g. 300 gives "300(0X012C)".
    /// </summary>
    static string dah(int num) {
      return num + "(0X" + num.ToString("X4") + ")";
    }

    static string dah(long num) {
      return num + "(0X" + num.ToString("X4") + ")";
    }

    /// <summary>
    /// Resets every shared field, opens the streams, scans the top level, reads what lies beyond
    /// the scan, then checks the SeekHead's room before decoding tags. readOnly false also opens bw
    /// on the same file. Raises when there is no Segment or the first SeekHead is too small.
    /// </summary>
    static MKVTags OpenFile(string filename, Boolean readOnly) {
      segmentOffset = clustersOffset = segmentDataOffset = secondarySeekHeadOffset = seekHeadOffset = cuesOffset = tagsOffset = attachmentsOffset = tracksOffset = segmentInfoOffset = titleOffset = chaptersOffset = -1;
      tagsWritten = chaptersWritten = clustersWritten = NoSecondarySeekNeeded = cuesWritten = attachmentsWritten = tracksWritten = segmentInfoWritten = false;
      segmentDataOffset = -1;
      timecodeScale = 1000000;
      duration = date = durationLength = dumpLevel = 0;
      ChapterEditionUID = 0;
      SegmentUID = null;
      readComplete = false;

      backTrace = new LinkedList<stackElement>();
      voids = new List<voidSegment>();

      listOfTags = new List<byte[]>();
      listOfUnknownTags = new List<tagData>();

      title = muxingApp = writingApp = "";

      // FileShare.ReadWrite lets the writer opened next share the file with this reader.
      br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1));

      if (readOnly == false)
        bw = new BinaryWriter(new FileStream(filename, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1));

      long size = br.BaseStream.Length;

      // Top-level scan: each element goes to its handler, so Segment walks its children, until a
      // Cluster sets readComplete or the file ends.
      while (br.BaseStream.Position < size && readComplete == false) {
        MKElement me;
        MKID mki = GetID();
        ElementProcessor ep;

        stackElement se = new stackElement(mki.ID, mki.len, mki.offset, false);

        backTrace.AddLast(se);

        if (Elements.TryGetValue(mki.ID, out me))
          ep = ProcessorFunctions[(int)me.processor];
        else {
          if (debugging)
            debugFile.WriteLine(dumpLevel + "\t" + me.FriendlyName + "\t" + dah(mki.offset) + "\t" + dah(mki.len));

          ep = ProcessorFunctions[(int)EPIndex.SkipElement];
        }
        ep(mki.len);

        backTrace.RemoveLast();
      }// End of while

      // Where the first scan stopped, just past the first Cluster's header when a Cluster ended
      // it.
      long scanEnd = br.BaseStream.Position;

      // A secondary SeekHead beyond that point is scanned from its own offset as top-level
      // elements, so its Seek entries fill in the remaining offsets.
      if (secondarySeekHeadOffset > br.BaseStream.Position) {
        br.BaseStream.Seek(secondarySeekHeadOffset, SeekOrigin.Begin);
        readComplete = false;

        while (br.BaseStream.Position < size && readComplete == false) {
          MKElement me;
          MKID mki = GetID();
          ElementProcessor ep;

          stackElement se = new stackElement(mki.ID, mki.len, mki.offset, false);

          backTrace.AddLast(se);

          if (Elements.TryGetValue(mki.ID, out me))
            ep = ProcessorFunctions[(int)me.processor];
          else {
            if (debugging)
              debugFile.WriteLine(dumpLevel + "\t" + me.FriendlyName + "\t" + dah(mki.offset) + "\t" + dah(mki.len));

            ep = ProcessorFunctions[(int)EPIndex.SkipElement];
          }
          ep(mki.len);

          backTrace.RemoveLast();
        }// End of while
      }// End of if - read secondary SeekHead

      // An Info past where the first scan stopped, where WriteData appends one that has no room
      // left, is read from its seek position.
      if (segmentInfoOffset > scanEnd) {
        br.BaseStream.Seek(segmentInfoOffset, SeekOrigin.Begin);
        readComplete = false;
        Info(GetID().len);
      }// End of if - read Info past the first Cluster

      if (segmentOffset == -1)
        RaiseCustomException("No Segment Element in file.");

      // The first SeekHead plus any Voids that follow it is the room available for a rebuilt
      // primary SeekHead.
      long primarySeekSize = GetCollapsedBlockSize(seekHeadOffset);

      // A dry run with writing false: nothing is changed, but the call fails here, before any byte
      // is written, if not even a Seek to a secondary SeekHead would fit.
      if (CreatePrimarySeekHead(secondarySeekHeadOffset, primarySeekSize, false) == null)
        RaiseCustomException("SeekHead not large enough for Seek to secondary SeekHead");

      return FillTags(readOnly);
    }// End of OpenFile

    /// <summary>
    /// Throws MKVLibException with the message; callers treat it as never returning.
    /// </summary>
    static void RaiseCustomException(string message) {
      MKVLibException a = new MKVLibException(message);

      throw a;
    }

    /// <summary>
    /// Writes a minimal size field and the UTF-8 bytes of s at pos, without checking the width of
    /// any field already there. The caller must make sure the bytes fit the space, as WriteData
    /// does by comparing byte counts.
    /// </summary>
    static void WriteString(long pos, string s) {
      int len;
      UTF8Encoding ue = new UTF8Encoding();

      bw.BaseStream.Position = pos;

      byte[] ba = ue.GetBytes(s.ToCharArray());

      len = ba.Length;

      PutDataSize(len, true);
      bw.Write(ba);
    }

    /// <summary>
    /// For example, an original 4-byte duration of 1234.5 is written back as a 4-byte float with
    /// its bytes reversed to big-endian. A zero duration with no known width writes an 8-byte zero,
    /// the width Duration reads back. Any other case writes nothing.
    /// </summary>
    static void WriteDuration() {
      byte[] ba;

      // if original duration was gathered from a 4 byte float, write out a 4 byte float
      if (durationLength == 4)
        ba = BitConverter.GetBytes((float)duration);
      else if (durationLength == 8)
        ba = BitConverter.GetBytes(duration);
      else if (duration == 0)
        ba = new byte[8];
      else
        return;

      byte[] ba2;

      var i = ba.Length - 1;
      ba2 = new byte[ba.Length];

      // Reverses BitConverter's byte order so the float is stored big-endian, as Duration reads
      // it.
      for (var x = 0; x < ba.Length; x++)
        ba2[i--] = ba[x];

      PutDataSize(ba.Length, true);

      bw.Write(ba2);
    }

    /// <summary>
    /// A null string writes neither ID nor value; an empty string writes the ID with a zero size.
    /// </summary>
    static void SafeWriteString(byte[] ID, string s) {
      if (s == null) {
        return;
      }

      bw.Write(ID);
      WriteString(bw.BaseStream.Position, s);
    }

    /// <summary>
    /// Writes a complete Info element at offset. Passing -1 appends it at the end of the file. A
    /// header is built from scratch unless an Info element is at offset, in which case its size
    /// field is reused and back-patched at the end. segmentInfoOffset is updated to the new
    /// location.
    /// </summary>
    static void WriteInfo(string newTitle, long offset) {
      byte[] ba;

      long currPos;

      long currSize, newSize;

      MKID m;

      Boolean newTag = false;

      // Appending: m stays default with a null ID, so a fresh header is written below.
      if (offset == -1) {
        m = new MKID();

        currSize = 0;

        newTag = true;

        // This is a new Info Element just start overwriting at the end of the file
        offset = bw.BaseStream.Length;
      } else {
        br.BaseStream.Position = offset;
        // currSize is the whole span of the element there; whatever the new content leaves of it
        // is turned into a Void.
        m = GetID();
        currSize = m.len + m.dsLen + m.IDLen;
      }

      // Need to create Info element from scratch
      if (m.ID != "1549A966") {
        ba = new byte[] { 0x15, 0x49, 0xA9, 0x66, 0x20, 0x00, 0x00 }; // Header with a 3 byte data size field
        bw.BaseStream.Position = offset;
        bw.Write(ba);
        newSize = 3;
      } else {
        newSize = m.dsLen;
        // Reuses the existing header: skip the 4-byte Info ID and the old size field.
        bw.BaseStream.Position = offset + 4 + newSize;
      }

      ba = new byte[] { 0x2A, 0xD7, 0xB1 };                           // Timecode Scale
      bw.Write(ba);

      // TimecodeScale is written with its minimal width, e.g. 1000000 takes 3 bytes (0F 42 40).
      int tcsLen = GetDataSizeLength(timecodeScale);

      PutDataSize(tcsLen, true);
      bw.Write(NumberToByteArray(timecodeScale, tcsLen));

      SafeWriteString(new byte[] { 0x4D, 0x80 }, muxingApp);
      SafeWriteString(new byte[] { 0x57, 0x41 }, writingApp);

      // Duration is written only when the file had one. WriteData sizes the new Info from the old
      // one, which has no room for a Duration it lacked.
      if (durationLength != 0) {
        ba = new byte[] { 0x44, 0x89 };
        bw.Write(ba);

        WriteDuration();
      }

      // A date read from the file is written back as the 8-byte integer it is stored as. 0 means
      // the file had none.
      if (date != 0) {
        ba = new byte[] { 0x44, 0x61 };
        bw.Write(ba);
        PutDataSize(8, true);
        bw.Write(NumberToByteArray(date, 8));
      }

      SafeWriteString(new byte[] { 0x7B, 0xA9 }, newTitle);

      if (SegmentUID != null) {
        ba = new byte[] { 0x73, 0xA4 };
        bw.Write(ba);
        PutDataSize(16, true);
        bw.Write(SegmentUID);
      }

      currPos = bw.BaseStream.Position;

      if (newTag == false) {
        // Payload size is everything written after the old size field; the rest of the old span
        // becomes a Void. Example: an old span of 120 bytes with content ending 100 bytes after
        // offset leaves a 20-byte Void.
        newSize = bw.BaseStream.Position - offset - 4 - newSize;
        CreateVoid(currPos, currSize - (bw.BaseStream.Position - offset), true);
      }// End of if
      else
        newSize = bw.BaseStream.Position - offset - 7;

      bw.BaseStream.Position = offset + 4;

      // PutDataSize rereads the size field at this position through br and keeps its width.
      PutDataSize(newSize);

      bw.BaseStream.Position = currPos;

      // This was the first block we wrote, save the offset
      segmentInfoOffset = offset;

      return;
    }// End of WriteInfo

    /// <summary>
    /// Rewrites Info for a new title, then Tags, Attachments and Chapters, each in place or
    /// appended, summing in delta the bytes appended at the end of the file. The Segment size grows
    /// by that sum and the SeekHeads are rebuilt last, once every block has its final offset.
    /// </summary>
    static void WriteData(MKVTags tags) {
      byte[] ba;

      long delta = 0;
      long size;

      int s2;

      Boolean blockFilled = false;

      voidSegment vs, newVoid = new voidSegment();

      // Cleared here; CreatePrimarySeekHead sets them again while building the primary SeekHead.
      clustersWritten = chaptersWritten = tagsWritten = NoSecondarySeekNeeded = cuesWritten = attachmentsWritten = tracksWritten = segmentInfoWritten = false;

      size = delta = 0;

      // Info is rebuilt only when a name is given, whether or not nameToggle is set.
      if (tags.name != null) {
        // Same-length titles are overwritten in place. The lengths compared are UTF-8 byte counts,
        // since those are what is written.
        int nameBytes = encoding.GetByteCount(tags.name), titleBytes = encoding.GetByteCount(title);

        if ((titleOffset != -1) && (nameBytes == titleBytes))    // This should be the most common case
          WriteString(titleOffset, tags.name);
        else if ((titleOffset == -1) || ((nameBytes + 3) > titleBytes)) {
          // Void the Info Element
          br.BaseStream.Position = segmentInfoOffset;
          MKID m = GetID();
          size = m.len + m.dsLen + m.IDLen;

          bw.BaseStream.Position = segmentInfoOffset;
          // CreateVoid also adds this Void to voids, where the search below can pick it.
          CreateVoid(segmentInfoOffset, size, true);

          // Estimates the size of the new Info: the old payload, the 7-byte header WriteInfo writes,
          // and the growth of the title and its size field. When there was no title, 2 is the Title
          // ID and GetDataSizeLength gives its size field.
          if (titleOffset == -1)
            size = m.len + 7 + nameBytes + 2 + GetDataSizeLength(nameBytes);
          else
            size = m.len + 7 + nameBytes + GetDataSizeLength(nameBytes) - titleBytes - GetDataSizeLength(titleBytes);

          // try to reuse a void first that is big enough to hold everything and leave at least 3
          // bytes for the Void that WriteInfo writes after it
          newVoid.offset = 0;

          // start from the end of the voids, since they are always appended to the end
          for (var i = voids.Count - 1; i >= 0; i--) {
            vs = voids[i];

            if (vs.len >= size + 3) {
              blockFilled = true;
              newVoid = vs;
              break;
            }
          }// End of for

          // if there wasn't a void, write it at the end of the file
          if (blockFilled == false) {
            bw.BaseStream.Seek(0, SeekOrigin.End);

            WriteInfo(tags.name, -1);

            // segmentInfoOffset now holds the old end of file, so this is the size of the appended
            // Info.
            size = bw.BaseStream.Length - segmentInfoOffset;

            delta += size;
          } else {
            // remove it so we don't reuse it
            voids.Remove(newVoid);

            // The Void's ID is not Info's, so WriteInfo writes a fresh header over it and turns
            // the bytes it leaves into a new Void.
            WriteInfo(tags.name, newVoid.offset);
          }
        }// End of if - void needed
        else
          WriteInfo(tags.name, segmentInfoOffset);
      }// End of if - title needed

      ba = CreateTags(tags);

      // A Tags block under 16 bytes holds no SimpleTag: the untargeted Tag alone is 10 bytes and
      // the Tags header adds 5, so any existing Tags element is voided instead.
      if (ba == null || ba.Length < 16) {
        if (tagsOffset != -1) {
          br.BaseStream.Position = tagsOffset;

          MKID m = GetID();

          // The whole old Tags element, header included, becomes a Void; CreateVoid seeks to
          // tagsOffset itself.
          CreateVoid(tagsOffset, m.dsLen + m.IDLen + m.len);

          tagsOffset = -1;
        }// End of if - tags exist
      }// End of if - tags empty
      else {
        // ReplaceBlock returns the bytes appended, or 0 when the block fit in place.
        delta += ReplaceBlock(ref tagsOffset, ba);

        if (debugging)
          debugFile.WriteLine("tags increase segment by " + dah(delta));
      }

      // Attachments are touched only when the caller toggled cover art or the KodiNFO attachment.
      if (tags.coverArtToggle || tags.KodiNFOToggle) {
        // if attachments already existed
        if (attachmentsOffset != -1) {
          ba = CreateAttachments(tags);

          // If any attachment is left to write. 5 bytes are only the Attachments ID and an empty
          // size field.
          if (ba.Length > 5) {
            if (debugging) {
              debugFile.WriteLine("Writing attachments at " + dah(attachmentsOffset) + " with length " + dah(ba.Length));
            }

            size = ReplaceBlock(ref attachmentsOffset, ba);

            delta += size;

            if (debugging) {
              debugFile.WriteLine("attachments increase segment by " + dah(size));
            }
          }// End of if - write attachments
          else {
            if (debugging)
              debugFile.WriteLine("Deleting attachments at " + dah(attachmentsOffset));

            // Skips the 4-byte Attachments ID to read its size; the element spans payload plus 4
            // plus the size field's width.
            br.BaseStream.Seek(attachmentsOffset + 4, SeekOrigin.Begin);

            size = GetDataSize(out s2);

            size += (4 + s2);

            CreateVoid(attachmentsOffset, size);

            attachmentsOffset = -1;
          }// End of else - delete attachments
        }// End of if - attachments already exist
        else {
          // attachments were created because of the cover art
          if (tags.coverArt.data != null || tags.KodiNFO.data != null) {
            if (debugging)
              debugFile.WriteLine("Creating a new attachment at " + dah(attachmentsOffset));

            ba = CreateAttachments(tags);

            size = ReplaceBlock(ref attachmentsOffset, ba);

            delta += size;

            if (debugging) {
              debugFile.WriteLine("attachments increase segment by " + dah(size));
            }
          }// End of if
        }// End of else - attachments do not exist
      }// End of if - update attachments

      // Chapters are touched only when chaptersToggle is set; a null or empty list then removes
      // existing chapters.
      if (tags.chaptersToggle) {
        // chapters already exist
        if (chaptersOffset != -1) {
          // check to see if chapters should be deleted
          if (tags.chapters == null || tags.chapters.Length == 0) {
            if (debugging)
              debugFile.WriteLine("Deleting chapters at " + dah(chaptersOffset));

            br.BaseStream.Seek(chaptersOffset + 4, SeekOrigin.Begin);

            size = GetDataSize(out s2);

            size += (4 + s2);

            CreateVoid(chaptersOffset, size);

            chaptersOffset = -1;
          }// End of if - delete chapters
          else {
            if (debugging)
              debugFile.WriteLine("Replacing chapters at " + dah(chaptersOffset));

            ba = CreateChapters(tags.chapters);

            size = ReplaceBlock(ref chaptersOffset, ba);

            delta += size;

            if (debugging) {
              debugFile.WriteLine("chapters increase segment by " + dah(size));
            }
          }// End of else - write new chapters
        }// End of if - chapters existed already
        else {
          // if chapters were created for writing out
          if (tags.chapters != null && tags.chapters.Length != 0) {
            if (debugging)
              debugFile.WriteLine("Creating new chapters at " + dah(chaptersOffset));

            ba = CreateChapters(tags.chapters);

            size = ReplaceBlock(ref chaptersOffset, ba);

            delta += size;

            if (debugging) {
              debugFile.WriteLine("chapters increase segment by " + dah(size));
            }
          }// End of else - normal creation route
        }// End of else - chapters did not exist already
      }// End of if - update chapters

      // The Segment size grows once by all bytes appended above; RewriteSeekHead may grow it again
      // for a secondary SeekHead.
      IncreaseSegmentSize(delta);

      RewriteSeekHead();

      return;
    }// End of WriteData

    /// <summary>
    /// Rebuilds the SeekHeads after the blocks have moved. The first SeekHead and the Voids after
    /// it are merged into one span, the primary is rebuilt inside it, the leftover becomes a Void,
    /// and elements that did not fit are listed in a secondary SeekHead appended at the end of the
    /// file. Raises if the file had no SeekHead.
    /// </summary>
    static void RewriteSeekHead() {
      byte[] ba = new byte[8];
      byte[] newSeekHead;

      int blockDataLen;

      long delta = 0;

      // if we already had a seekhead to update
      if (seekHeadOffset != -1) {
        if (debugging)
          debugFile.WriteLine("Trying to expand seekhead");

        // ExpandBlock turns the SeekHead into a Void and absorbs a directly following Void,
        // returning true while it merged one, so the loop repeats until none follows.
        do { }
        while (ExpandBlock(seekHeadOffset));

        // The merged span, e.g. a 65-byte SeekHead followed by a 32-byte Void gives 97 bytes.
        long primarySeekLen = GetCollapsedBlockSize(seekHeadOffset);

        if (debugging)
          debugFile.WriteLine("Primary seekhead size: " + dah(primarySeekLen));

        // With writing true this also voids any old secondary SeekHead and points the new Seek to
        // it at the current end of file.
        newSeekHead = CreatePrimarySeekHead(secondarySeekHeadOffset, primarySeekLen, true);

        if (newSeekHead == null) {
          if (debugging)
            debugFile.WriteLine("Shouldn't be here, no room in the primary for even a secondary");
        }
        else {
          if (debugging)
            debugFile.WriteLine("Writing out primary seekhead at " + dah(seekHeadOffset));

          bw.BaseStream.Seek(seekHeadOffset, SeekOrigin.Begin);

          // The 6-byte header has a 2-byte size field; CreateDataSizeField returns low byte first,
          // so its two bytes are swapped into place.
          ba = CreateDataSizeField(newSeekHead.Length - 6, 2);
          newSeekHead[4] = ba[1];
          newSeekHead[5] = ba[0];

          bw.Write(newSeekHead);
          primarySeekLen -= newSeekHead.Length;

          // add void to fill up the rest of the space that the Primary Seek used to take up
          if (primarySeekLen > 0) {
            if (debugging)
              debugFile.WriteLine("Creating a void at " + dah(bw.BaseStream.Position) + " for len " + dah(primarySeekLen));
            CreateVoid(bw.BaseStream.Position, primarySeekLen, true);
          }// End of if - fill leftover space with void

          // delta is still 0 here, so CreateSecondarySeekHead leaves the offsets unchanged.
          if (NoSecondarySeekNeeded == false) {
            newSeekHead = CreateSecondarySeekHead(delta);

            blockDataLen = newSeekHead.Length - 6;

            ba = CreateDataSizeField(blockDataLen, 2);
            newSeekHead[4] = ba[1];
            newSeekHead[5] = ba[0];

            if (debugging)
              debugFile.WriteLine("Creating a secondary seekhead at " + dah(secondarySeekHeadOffset));

            // The secondary offset was cleared, so ReplaceBlock appends at the end of the file,
            // the position the primary's Seek was built with, as nothing is appended between the
            // two. The returned size grows the Segment.
            delta = ReplaceBlock(ref secondarySeekHeadOffset, newSeekHead);

            if (segmentOffset != -1) {
              if (debugging)
                debugFile.WriteLine("Increase the size of the parent by " + dah(delta));

              IncreaseSegmentSize(delta);
            }
          }// End of if - primary couldn't fit, make a secondary seekhead
        }// End of else - good to write out primary seek head
      }// End of if
      else
        RaiseCustomException("No SeekHead Element");

      bw.Flush();

      return;
    }// End of RewriteSeekHead

    /// <summary>
    /// Checks the seek list after one more entry. Exactly maxSize: keep it and stop. Beyond maxSize
    /// - 3: cut back to the last good length len, mark the element not written, and stop. Otherwise
    /// record the new length in len and continue. A true result ends the caller's list; any gap
    /// left is 0 or at least 3 bytes.
    /// </summary>
    static Boolean CheckSeekLength(ref Boolean written, ref List<byte> data, long maxSize, ref int len) {
      if (data.Count == maxSize) {
        written = true;
        if (debugging)
          debugFile.WriteLine("data is exactly the correct length: " + dah(data.Count));

        return true;
      } else if (data.Count > (maxSize - 3)) {
        data.RemoveRange(len, data.Count - len);

        if (debugging)
          debugFile.WriteLine("data was too large: " + dah(data.Count));

        written = false;

        return true;
      }

      len = data.Count;

      written = true;

      return false;
    }// End of CheckSeekLength

    /// <summary>
    /// Builds the primary SeekHead to fit in maxSize, leaving its 2-byte size field to the caller.
    /// The first pass reserves a Seek to a secondary SeekHead, then adds Tags, Attachments,
    /// Chapters, Info, Tracks and Cues against maxSize plus that Seek's size, which tests whether
    /// they fit without it; if so, a second pass rebuilds the list without the secondary Seek.
    /// Otherwise entries are trimmed from the end and each removed one keeps its flag false for
    /// CreateSecondarySeekHead. Returns null when not even the secondary Seek fits.
    /// </summary>
    static byte[] CreatePrimarySeekHead(long secondaryOffset, long maxSize, Boolean writing) {
      int count, seekSize;

      List<byte> seekData = new List<byte>();

      Stack<elemWrittenStackElement> lastGoodLen = new Stack<elemWrittenStackElement>();
      elemWrittenStackElement ewse = new elemWrittenStackElement(0, 0);

      // A span of 0 is treated as unlimited room.
      if (maxSize == 0) {
        NoSecondarySeekNeeded = true;

        if (debugging)
          debugFile.WriteLine("There wasn't a PrimarySeekHead");

        maxSize = long.MaxValue;
      }

      NoSecondarySeekNeeded = false;

      while (true) {
        seekData.Add(0x11);
        seekData.Add(0x4D);
        seekData.Add(0x9B);
        seekData.Add(0x74);
        seekData.Add(0);
        seekData.Add(0);

        count = seekData.Count;

        if (NoSecondarySeekNeeded == false) {
          // kill the old one
          if ((secondarySeekHeadOffset != -1) && (writing == true)) {
            if (debugging)
              debugFile.WriteLine("There was already a secondary seek at " + dah(secondarySeekHeadOffset) + " so I'm going to get rid of it");

            CreateVoid(secondarySeekHeadOffset, GetCollapsedBlockSize(secondaryOffset));

            secondarySeekHeadOffset = -1;
          }// end of if - remove old secondary if necessary

          // save the secondary seek at the end of the file
          secondaryOffset = br.BaseStream.Length;

          CreateSeek(ref seekData, 290298740, secondaryOffset);

          seekSize = seekData.Count - count;
        }// End of if - shortcut for when we know there is no secondary seek at all
        else {
          if (debugging)
            debugFile.WriteLine("Everything fits in the Primary seekhead");

          secondaryOffset = -1;

          seekSize = 0;
        }

        // Header plus secondary Seek alone must fill maxSize exactly or leave at least 3 bytes.
        if (seekData.Count == maxSize)
          return seekData.ToArray();
        else if (seekData.Count > (maxSize - 3)) {
          if (debugging)
            debugFile.WriteLine("Couldn't even fit the seek to the secondary in the primary");

          return null;  // can't even fit the Seek to the secondary in and not enough room left to write a void, get a new SeekHead
        } else {
          // Entries are checked against maxSize plus the secondary Seek's size, so the test is
          // whether they fit without that Seek.
          maxSize += seekSize;

          // Absent elements count as written so they never appear in the secondary SeekHead.
          if (tagsOffset == -1)
            tagsWritten = true;

          if (attachmentsOffset == -1)
            attachmentsWritten = true;

          if (chaptersOffset == -1)
            chaptersWritten = true;

          if (segmentInfoOffset == -1)
            segmentInfoWritten = true;

          if (tracksOffset == -1)
            tracksWritten = true;

          if (cuesOffset == -1)
            cuesWritten = true;

          if (clustersOffset == -1)
            clustersWritten = true;

          count = seekData.Count;

          {
            elemWrittenStackElement e1;
            e1.len = count;
            e1.elemID = 0;

            lastGoodLen.Push(e1);
          }

          if (tagsOffset != -1)
            CreateSeek(ref seekData, 307544935, tagsOffset);

          if (CheckSeekLength(ref tagsWritten, ref seekData, maxSize, ref count) == true)
            break;

          {
            elemWrittenStackElement e1;
            e1.len = count;
            e1.elemID = 307544935;

            lastGoodLen.Push(e1);
          }

          if (attachmentsOffset != -1)
            CreateSeek(ref seekData, 423732329, attachmentsOffset);

          if (CheckSeekLength(ref attachmentsWritten, ref seekData, maxSize, ref count) == true)
            break;

          {
            elemWrittenStackElement e1;
            e1.len = count;
            e1.elemID = 423732329;

            lastGoodLen.Push(e1);
          }

          if (chaptersOffset != -1)
            CreateSeek(ref seekData, 272869232, chaptersOffset);

          if (CheckSeekLength(ref chaptersWritten, ref seekData, maxSize, ref count) == true)
            break;

          {
            elemWrittenStackElement e1;
            e1.len = count;
            e1.elemID = 272869232;

            lastGoodLen.Push(e1);
          }

          if (segmentInfoOffset != -1)
            CreateSeek(ref seekData, 357149030, segmentInfoOffset);

          if (CheckSeekLength(ref segmentInfoWritten, ref seekData, maxSize, ref count) == true)
            break;

          {
            elemWrittenStackElement e1;
            e1.len = count;
            e1.elemID = 357149030;

            lastGoodLen.Push(e1);
          }

          if (tracksOffset != -1)
            CreateSeek(ref seekData, 374648427, tracksOffset);

          if (CheckSeekLength(ref tracksWritten, ref seekData, maxSize, ref count) == true)
            break;

          {
            elemWrittenStackElement e1;
            e1.len = count;
            e1.elemID = 374648427;

            lastGoodLen.Push(e1);
          }

          if (cuesOffset != -1)
            CreateSeek(ref seekData, 475249515, cuesOffset);

          if (CheckSeekLength(ref cuesWritten, ref seekData, maxSize, ref count) == true)
            break;

          // On the second pass everything fit, so the list is returned without a Seek to a
          // secondary.
          if (NoSecondarySeekNeeded == true)
            return seekData.ToArray();

          // The first pass fit entirely: restore maxSize and rebuild from scratch without the
          // secondary Seek.
          maxSize -= (long)seekSize;

          NoSecondarySeekNeeded = true;

          seekData = new List<byte>();
        }// End of else - first try was too large
      }// End of while

      if (debugging)
        debugFile.WriteLine("Everything didn't fit in the primary, start trimming until it does");

      // Trimming. Example with Tags, Attachments and Chapters present and maxSize 60: header (6)
      // and secondary Seek (21) give 27, Tags brings 48, Attachments 69, and Chapters 90, which
      // exceeds 81 - 3, so the list is cut to 69 and chaptersWritten cleared. With maxSize back at
      // 60, 69 is popped and attachmentsWritten cleared; 48 fits, so the primary keeps the
      // secondary Seek and Tags.
      maxSize -= (long)seekSize;

      while (lastGoodLen.Count > 0) {
        ewse = lastGoodLen.Pop();

        if (ewse.len == maxSize || ewse.len < (maxSize - 3))
          break;

        switch (ewse.elemID) {
          case (307544935):      // Tags Offset
            tagsWritten = false;
            break;

          case (475249515):      // Cues Offset
            cuesWritten = false;
            break;

          case (374648427):      // Tracks Offset
            tracksWritten = false;
            break;

          case (357149030):      // Segment Offset
            segmentInfoWritten = false;
            break;

          case (272869232):      // Chapters Offset
            chaptersWritten = false;
            break;

          case (423732329):      // Attachment Offset
            attachmentsWritten = false;
            break;
        }// End of switch - elemId
      }// End of while - lastGoodLen stack not empty

      if (seekData.Count == 0)
        RaiseCustomException("Couldn't fit data into Primary SeekHead");

      seekData.RemoveRange(ewse.len, seekData.Count - ewse.len);

      return seekData.ToArray();
    }// End of CreatePrimarySeekHead

    /// <summary>
    /// Lists each known element whose *Written flag is false, including Clusters, which the primary
    /// never lists. A positive adjust is subtracted from each listed offset first. The 2-byte size
    /// field is left for the caller.
    /// </summary>
    static byte[] CreateSecondarySeekHead(long adjust) {
      List<byte> baSeek = new List<byte>();

      baSeek.Add(0x11);
      baSeek.Add(0x4D);
      baSeek.Add(0x9B);
      baSeek.Add(0x74);
      baSeek.Add(0);
      baSeek.Add(0);

      if ((tagsOffset != -1) && (tagsWritten == false)) {
        if (adjust > 0)
          tagsOffset -= adjust;

        CreateSeek(ref baSeek, 307544935, tagsOffset);
      }

      if ((segmentInfoOffset != -1) && (segmentInfoWritten == false)) {
        if (adjust > 0)
          segmentInfoOffset -= adjust;

        CreateSeek(ref baSeek, 357149030, segmentInfoOffset);
      }

      if ((tracksOffset != -1) && (tracksWritten == false)) {
        if (adjust > 0)
          tracksOffset -= adjust;

        CreateSeek(ref baSeek, 374648427, tracksOffset);
      }

      if ((cuesOffset != -1) && (cuesWritten == false)) {
        if (adjust > 0)
          cuesOffset -= adjust;

        CreateSeek(ref baSeek, 475249515, cuesOffset);
      }

      if ((attachmentsOffset != -1) && (attachmentsWritten == false)) {
        if (adjust > 0)
          attachmentsOffset -= adjust;

        CreateSeek(ref baSeek, 423732329, attachmentsOffset);
      }

      if ((clustersOffset != -1) && (clustersWritten == false)) {
        if (adjust > 0)
          clustersOffset -= adjust;

        CreateSeek(ref baSeek, 524531317, clustersOffset);
      }

      if ((chaptersOffset != -1) && (chaptersWritten == false)) {
        if (adjust > 0)
          chaptersOffset -= adjust;

        CreateSeek(ref baSeek, 272869232, chaptersOffset);
      }

      return baSeek.ToArray();
    }// End of CreateSecondarySeekHead

    /// <summary>
    /// Appends one 21-byte Seek: the Seek ID 4DBB with a 1-byte size of 18, a 4-byte SeekID (53AB,
    /// size 4) and an 8-byte SeekPosition (53AC, size 8) relative to the Segment's payload. The
    /// size bytes follow GetDataSize's rules, e.g. 0x92 gives 18.
    /// </summary>
    static void CreateSeek(ref List<byte> data, int ID, long position) {
      data.Add(0x4D);
      data.Add(0xBB);
      data.Add(0x92);
      data.Add(0x53);
      data.Add(0xAB);
      data.Add(0x84);

      AddIntToList(ref data, ID);

      data.Add(0x53);
      data.Add(0xAC);
      data.Add(0x88);

      AddLongToList(ref data, position - segmentDataOffset);
    }// End of CreateSeek

    /// <summary>
    /// Builds the whole Attachments element. Cover art comes first, then the Kodi NFO, then the
    /// file's other attachments. When cover art is toggled, other images are left out, and when the
    /// Kodi NFO is toggled, any existing kodi-metadata entry is, because the first two slots
    /// replace them. Returns null when nothing is toggled and the file had no attachments.
    /// </summary>
    static byte[] CreateAttachments(MKVTags tags) {
      if ((tags.coverArtToggle == false) && (tags.KodiNFOToggle == false) && (attachments.Count == 0))
        return null;

      // 0x19 0x41 0xA4 0x69                          - Attachments ID
      byte[] baData = new byte[0];
      byte[] baTmp;

      // cover art takes the first slot, the kodi nfo data, then all of the other attachments
      if (tags.coverArtToggle) {
        baTmp = AddAttachment(GetCoverArt(tags, false));
        // Clone keeps baData separate from the array AddAttachment returned.
        baData = (byte[])baTmp.Clone();
      }

      if (tags.KodiNFOToggle) {
        coverData cd = tags.KodiNFO;
        baTmp = AddAttachment(cd);

        if (cd.data != null) {
          var len = baData.Length;
          Array.Resize(ref baData, baTmp.Length + baData.Length);
          Array.Copy(baTmp, 0, baData, len, baTmp.Length);
        }
      }

      foreach (coverData cd in attachments) {
        // Left out are entries the first two slots replace and any with no data.
        if (cd.data != null && !(tags.coverArtToggle && cd.mimeType.StartsWith("image")) && !(tags.KodiNFOToggle && cd.filename == "kodi-metadata")) {
          baTmp = AddAttachment(cd);

          var len = baData.Length;
          Array.Resize(ref baData, baTmp.Length + baData.Length);
          Array.Copy(baTmp, 0, baData, len, baTmp.Length);
        }
      }

      // Attachments ID, then the size field reversed into high-byte-first order, then the entries.
      byte[] baLen = CreateDataSizeField(baData.Length);

      byte[] ba = new byte[baData.Length + 4 + baLen.Length];

      ba[0] = 0x19;
      ba[1] = 0x41;
      ba[2] = 0xa4;
      ba[3] = 0x69;

      int x = 4;

      for (int i = baLen.Length - 1; i >= 0; i--) {
        ba[x++] = baLen[i];
      }

      Array.Copy(baData, 0, ba, x, baData.Length);

      if (debugging)
        debugFile.WriteLine("Created attachments with len " + dah(baData.Length));

      return ba;
    }// End of CreateAttachments

    /// <summary>
    /// Builds one AttachedFile: ID 61A7 and size, then FileName 466E, MIME type 4660 and data 465C,
    /// each with its size, then a random UID below 0x2000000 written with only as many bytes as
    /// GetDataSizeLength gives. Returns an empty array when any of filename, mimeType or data is
    /// null. GetAttachments reads the same IDs.
    /// </summary>
    static byte[] AddAttachment(coverData cd) {
      // Create Attachment for MIME and Image
      byte[] baFName, baMime, baImgLen, baBuid, baAbuid;
      byte[] tmp = new byte[0];
      int x, i;

      if (cd.filename == null || cd.mimeType == null || cd.data == null)
        return tmp;

      baFName = encoding.GetBytes(cd.filename);
      baMime = CreateDataSizeField(baFName.Length);
      byte[] baMLen = CreateDataSizeField(cd.mimeType.Length);
      baImgLen = CreateDataSizeField(cd.data.Length);

      int randomID = rand.Next(0x2000000);
      baBuid = BitConverter.GetBytes(randomID);

      baAbuid = CreateDataSizeField(baBuid.Length);

      // The 8 is the four 2-byte child IDs; the rest are the size fields and contents.
      int dataLen = baFName.Length + cd.mimeType.Length + cd.data.Length + baBuid.Length + baMime.Length + baMLen.Length + baImgLen.Length + baAbuid.Length + 8;

      byte[] baDataLen = CreateDataSizeField(dataLen);

      byte[] ba = new byte[dataLen + 2 + baDataLen.Length];

      x = 0;

      ba[x++] = 0x61;
      ba[x++] = 0xA7;

      for (i = baDataLen.Length - 1; i >= 0; i--)
        ba[x++] = baDataLen[i];

      ba[x++] = 0x46;
      ba[x++] = 0x6E;

      for (i = baMime.Length - 1; i >= 0; i--)
        ba[x++] = baMime[i];

      for (i = 0; i < baFName.Length; i++)
        ba[x++] = baFName[i];

      ba[x++] = 0x46;
      ba[x++] = 0x60;

      for (i = baMLen.Length - 1; i >= 0; i--)
        ba[x++] = baMLen[i];

      baFName = encoding.GetBytes(cd.mimeType);

      for (i = 0; i < baFName.Length; i++)
        ba[x++] = baFName[i];

      ba[x++] = 0x46;
      ba[x++] = 0x5C;

      for (i = baImgLen.Length - 1; i >= 0; i--)
        ba[x++] = baImgLen[i];

      for (i = 0; i < cd.data.Length; i++)
        ba[x++] = cd.data[i];

      ba[x++] = 0x46;
      ba[x++] = 0xAE;

      for (i = baAbuid.Length - 1; i >= 0; i--)
        ba[x++] = baAbuid[i];

      for (i = GetDataSizeLength(randomID) - 1; i >= 0; i--) {
        ba[x++] = baBuid[i];
      }

      return ba;
    }// End of AddAttachment

    /// <summary>
    /// Fills attachments from the Attachments element: each AttachedFile's FileName, MIME type and
    /// data are read and its other children skipped, and top-level children of other kinds are
    /// skipped whole. Does nothing when the file has no Attachments.
    /// </summary>
    static void GetAttachments() {
      coverData attachedFile = new coverData();

      if (attachmentsOffset == -1)
        return;

      attachments = new ArrayList();

      // Skips the 4-byte Attachments ID to read its size.
      br.BaseStream.Seek(attachmentsOffset + 4, SeekOrigin.Begin);

      int fieldLen;
      long len = GetDataSize(out fieldLen);

      if (debugging)
        debugFile.WriteLine(dumpLevel + "\tAttachments\t" + dah(attachmentsOffset) + "\t" + dah(len + 4 + fieldLen));

      long endPos = br.BaseStream.Position + len;

      dumpLevel++;

      while (br.BaseStream.Position < endPos) {
        MKID m = GetID();

        if (m.ID == "61A7") {
          long newEnd = br.BaseStream.Position + m.len;

          if (debugging)
            debugFile.WriteLine(dumpLevel + "\tAttached File\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

          while (br.BaseStream.Position < newEnd) {
            m = GetID();

            switch (m.ID) {
              case ("466E"):   // filename

                attachedFile.filename = ReadString(m.len);

                if (debugging)
                  debugFile.WriteLine(dumpLevel + "\tFilename\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen) + "\t" + attachedFile.filename);

                break;

              case ("4660"):   // mime type

                attachedFile.mimeType = ReadString(m.len);

                if (debugging)
                  debugFile.WriteLine(dumpLevel + "\tMime Type\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen) + "\t" + attachedFile.mimeType);

                break;

              case ("465C"):   // file data

                // Data is clamped to the bytes left in the file.
                attachedFile.data = br.ReadBytes(ClampToRemaining(m.len));

                if (debugging)
                  debugFile.WriteLine(dumpLevel + "\tData\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

                break;

              default:

                br.BaseStream.Seek(m.len, SeekOrigin.Current);

                if (debugging)
                  debugFile.WriteLine(dumpLevel + "\tSkipping " + m.ID + "\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

                break;
            }// End of switch
          }// End of while

          attachments.Add(attachedFile);
        }// End of if - attached file
        else {
          br.BaseStream.Seek(m.len, SeekOrigin.Current);

          if (debugging)
            debugFile.WriteLine(dumpLevel + "\tSkipping " + m.ID + "\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));
        }
      }// End of while

      dumpLevel--;

      return;
    }// End of GetAttachments

    /// <summary>
    /// Caller-supplied art wins. When reading, the first attachment with an image MIME type is
    /// returned; when writing, nothing from the file is, so CreateAttachments writes only art the
    /// caller supplies.
    /// </summary>
    static coverData GetCoverArt(MKVTags tags, Boolean readOnly) {
      if (tags.coverArt.data != null)
        return tags.coverArt;

      if (readOnly) {
        foreach (coverData cd in attachments) {
          if (cd.mimeType.StartsWith("image"))
            return cd;
        }
      }

      return new coverData();
    }// End of GetCoverArt

    /// <summary>
    /// Caller data wins; otherwise the first attachment named "kodi-metadata", in both read and
    /// write mode.
    /// </summary>
    static coverData GetKodiNFO(MKVTags tags) {
      if (tags.KodiNFO.data != null)
        return tags.KodiNFO;

      foreach (coverData cd in attachments) {
        if (cd.filename == "kodi-metadata")
          return cd;
      }

      return new coverData();
    }// End of GetKodiNFO

    /// <summary>
    /// Builds a 64-bit value from two random 32-bit draws, for chapter and edition UIDs.
    /// </summary>
    static UInt64 GenerateRandomLong() {
      if (r == null)
        r = new Random();

      UInt32 rp1 = (UInt32)r.Next(Int32.MinValue, Int32.MaxValue);
      UInt32 rp2 = (UInt32)r.Next(Int32.MinValue, Int32.MaxValue);

      UInt64 ui1 = rp1;
      UInt64 ui2 = rp2;

      ui1 <<= 31;
      ui1 += ui2;

      return ui1;
    }// End of GenerateRandomLong

    /// <summary>
    /// Builds the whole Chapters element with one edition. The first loop sums each ChapterAtom's
    /// size so the Chapters and EditionEntry size fields can be written before the atoms; the
    /// second repeats the same sizes while writing. Chapters with a null title are skipped in both
    /// loops so the sizes agree. Times are multiplied by 1,000,000 and written with their minimal
    /// width, in the layout GetChapters reads.
    /// </summary>
    static byte[] CreateChapters(chapData[] chapters) {
      byte[] ba, tmp;

      byte[][] bName = new byte[chapters.Length][];
      byte[][] bNameLen = new byte[chapters.Length][];
      byte[][] bTimeStampLen = new byte[chapters.Length][];
      byte[][] bEndTimeStampLen = new byte[chapters.Length][];
      byte[][] bHLen = new byte[chapters.Length][];
      byte[][] bSLen = new byte[chapters.Length][];

      byte[] bAtomSize;
      byte[] bLen;

      // 19 fixed EditionEntry bytes: two 4-byte flag elements and the 11-byte Edition UID element.
      int baLen = 19;
      int i, x, xLen;
      long tsTmp2, eTSTmp2;

      for (i = 0; i < chapters.Length; i++) {
        if (chapters[i].title == null)
          continue;

        tsTmp2 = chapters[i].startTime * 1000000;
        eTSTmp2 = chapters[i].endTime * 1000000;

        bName[i] = encoding.GetBytes(chapters[i].title);

        bNameLen[i] = CreateDataSizeField(bName[i].Length);

        bHLen[i] = CreateDataSizeField(bName[i].Length + bNameLen[i].Length + 1 + 6);
        bTimeStampLen[i] = CreateDataSizeField(GetDataSizeLength(tsTmp2));
        bEndTimeStampLen[i] = CreateDataSizeField(GetDataSizeLength(eTSTmp2));

        // Example: title "Intro", start 0 and end 100 give timestamps of 1 and 4 bytes, so xLen =
        // 4 + 1 + 1 + 1 + 1 + 1 + 4 + 5 + 24 = 42 and the atom with its ID and 1-byte size takes
        // 44 bytes. The 4 covers the 1-byte IDs 91, 92, 80 and 85.
        xLen = 4 + bNameLen[i].Length + bHLen[i].Length + bTimeStampLen[i].Length + GetDataSizeLength(tsTmp2) + bEndTimeStampLen[i].Length + GetDataSizeLength(eTSTmp2) + bName[i].Length + 11 + 7 + 6;

        bSLen[i] = CreateDataSizeField(xLen);

        // 11 is the ChapterUID (2 + 1 + 8), 7 is the two chapter flags (3 + 4 bytes), and 6 is the
        // language string (2 + 1 + 3), all counted in xLen. The 1 is the ChapterAtom ID.
        baLen += 1 + xLen + bSLen[i].Length;
      }

      bAtomSize = CreateDataSizeField(baLen);

      // The Chapters payload is the EditionEntry: its 2-byte ID, its size field and baLen.
      bLen = CreateDataSizeField(baLen + bAtomSize.Length + 2);

      // Plus the 4-byte Chapters ID and the Chapters size field.
      ba = new byte[baLen + bAtomSize.Length + bLen.Length + 6];

      ba[0] = 0x10;
      ba[1] = 0x43;
      ba[2] = 0xA7;
      ba[3] = 0x70;

      x = 4;

      for (i = bLen.Length - 1; i >= 0; i--)
        ba[x++] = bLen[i];

      ba[x++] = 0x45;
      ba[x++] = 0xB9;

      for (i = bAtomSize.Length - 1; i >= 0; i--)
        ba[x++] = bAtomSize[i];

      // EditionEntry's fixed part: the two flag elements and the Edition UID header, whose 8 value
      // bytes follow.
      ba[x++] = 0x45;
      ba[x++] = 0xBD;
      ba[x++] = 0x81;
      ba[x++] = 0x00;
      ba[x++] = 0x45;
      ba[x++] = 0xDB;
      ba[x++] = 0x81;
      ba[x++] = 0x01;
      ba[x++] = 0x45;
      ba[x++] = 0xBC;
      ba[x++] = 0x88;

      // A UID read from the file is reused; otherwise one is drawn and kept for later writes.
      if (ChapterEditionUID == 0)
        ChapterEditionUID = GenerateRandomLong();

      tmp = BitConverter.GetBytes(ChapterEditionUID);

      for (i = 7; i >= 0; i--)
        ba[x++] = tmp[i];

      for (int s = 0; s < chapters.Length; s++) {
        if (chapters[s].title == null)
          continue;

        tsTmp2 = chapters[s].startTime * 1000000;
        eTSTmp2 = chapters[s].endTime * 1000000;

        bName[s] = encoding.GetBytes(chapters[s].title);

        bNameLen[s] = CreateDataSizeField(bName[s].Length);

        bHLen[s] = CreateDataSizeField(bName[s].Length + bNameLen[s].Length + 1 + 6);
        bTimeStampLen[s] = CreateDataSizeField(GetDataSizeLength(tsTmp2));
        bEndTimeStampLen[s] = CreateDataSizeField(GetDataSizeLength(eTSTmp2));

        xLen = 4 + bNameLen[s].Length + bHLen[s].Length + bTimeStampLen[s].Length + GetDataSizeLength(tsTmp2) + bEndTimeStampLen[s].Length + GetDataSizeLength(eTSTmp2) + bName[s].Length + 11 + 7 + 6;

        bSLen[s] = CreateDataSizeField(xLen);

        ba[x++] = 0xB6;

        for (i = bSLen[s].Length - 1; i >= 0; i--)
          ba[x++] = bSLen[s][i];

        // The drawn UID is stored in the chapters array itself, which is the array WriteMKV's
        // caller passed in.
        if (chapters[s].UID == 0)
          chapters[s].UID = GenerateRandomLong();

        ba[x++] = 0x73;
        ba[x++] = 0xC4;
        ba[x++] = 0x88;

        tmp = BitConverter.GetBytes(chapters[s].UID);

        for (i = 7; i >= 0; i--)
          ba[x++] = tmp[i];

        ba[x++] = 0x91;

        for (i = bTimeStampLen[s].Length - 1; i >= 0; i--)
          ba[x++] = bTimeStampLen[s][i];

        // The start time's low bytes are written high to low, as many as GetDataSizeLength gives.
        tmp = BitConverter.GetBytes(tsTmp2);

        for (i = GetDataSizeLength(tsTmp2) - 1; i >= 0; i--)
          ba[x++] = tmp[i];

        // Two flag elements of 3 and 4 bytes, then the ChapterTimeEnd ID.
        ba[x++] = 0x98;
        ba[x++] = 0x81;
        ba[x++] = 0x00;
        ba[x++] = 0x45;
        ba[x++] = 0x98;
        ba[x++] = 0x81;
        ba[x++] = 0x01;
        ba[x++] = 0x92;

        for (i = bEndTimeStampLen[s].Length - 1; i >= 0; i--)
          ba[x++] = bEndTimeStampLen[s][i];

        tmp = BitConverter.GetBytes(eTSTmp2);

        for (i = GetDataSizeLength(eTSTmp2) - 1; i >= 0; i--)
          ba[x++] = tmp[i];

        ba[x++] = 0x80;

        for (i = bHLen[s].Length - 1; i >= 0; i--)
          ba[x++] = bHLen[s][i];

        ba[x++] = 0x85;

        for (i = bNameLen[s].Length - 1; i >= 0; i--)
          ba[x++] = bNameLen[s][i];

        for (i = 0; i < bName[s].Length; i++)
          ba[x++] = bName[s][i];

        // The 6-byte language element that closes each ChapterDisplay.
        ba[x++] = 0x43;
        ba[x++] = 0x7C;
        ba[x++] = 0x83;
        ba[x++] = 0x65;
        ba[x++] = 0x6E;
        ba[x++] = 0x67;
      }

      if (debugging)
        debugFile.WriteLine("Created chapters of length " + dah(ba.Length));

      return ba;
    }// End of CreateChapters

    /// <summary>
    /// Reads chapters as a flat stream of IDs. An EditionEntry narrows the end to its payload, and
    /// ChapterAtom and ChapterDisplay are not skipped, so their children are read in line. Each new
    /// atom closes the previous chapter, and only chapters with a non-empty title are kept. Times
    /// are divided by 1,000,000. Returns null when there are no Chapters or no titled chapters.
    /// </summary>
    static chapData[] GetChapters() {
      List<chapData> listOfChapData = new List<chapData>();

      if (chaptersOffset == -1)
        return null;

      ChapterEditionUID = 0;

      chapData cd = new chapData();
      cd.title = "";

      br.BaseStream.Seek(chaptersOffset + 4, SeekOrigin.Begin);

      int s;
      long len = GetDataSize(out s);

      if (debugging)
        debugFile.WriteLine(dumpLevel + "\tChapters\t" + dah(chaptersOffset) + "\t" + dah(len));

      long endPos = br.BaseStream.Position + len;

      dumpLevel += 2;

      while (br.BaseStream.Position < endPos) {
        MKID m = GetID();

        switch (m.ID) {
          case "45B9":   // Edition Entry - continue reading inside it

            // Only the first EditionEntry is read, since the end moves to its payload end.
            endPos = br.BaseStream.Position + m.len;

            break;

          case "45BC":   // Edition UID

            ChapterEditionUID = (ulong)ReadNumber(m.len);

            break;

          case "B6":     // Chapter Atom

            // close last chapter
            if (cd.title != "")
              listOfChapData.Add(cd);

            cd = new chapData();
            cd.title = "";

            if (debugging)
              debugFile.WriteLine((dumpLevel - 1) + "\tAtom\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

            break;

          case "73C4":   // Chapter UID

            cd.UID = (ulong)ReadNumber(m.len);

            break;

          case "91":     // Chapter Time Start

            cd.startTime = (uint)(ReadNumber(m.len) / 1000000);

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\tStart Time\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

            break;

          case "92":     // Chapter Time End

            cd.endTime = (uint)(ReadNumber(m.len) / 1000000);

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\tEnd Time\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

            break;

          case "80":     // Chapter Display - continue reading inside it

            break;

          case "85":     // Chapter String

            cd.title = ReadString(m.len);

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\tTitle\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen) + "\t" + cd.title);

            break;

          default:

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\t" + m.ID + "\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

            br.BaseStream.Seek(m.len, SeekOrigin.Current);

            break;
        }// End of switch - all ids within chapter element
      }// End of while - all elements in chapter element


      if (cd.title != "")
        listOfChapData.Add(cd);

      dumpLevel -= 2;

      if (listOfChapData.Count != 0) {
        if (debugging)
          debugFile.WriteLine("Found " + listOfChapData.Count + " chapters");

        return listOfChapData.ToArray();
      } else {
        if (debugging)
          debugFile.WriteLine("Didn't find any chapters");

        return null;
      }
    }// End of GetChapters

    /// <summary>
    /// Builds up to five target-level Tags: COLLECTION (70), ALBUM (50), TRACK (30), EPISODE (50)
    /// and SEASON (60). A group yields no bytes unless one of its toggled values is usable, and
    /// ReadTag reads them back with the group name as prefix, e.g. "EPISODE.TITLE".
    /// </summary>
    static byte[] CreateComplexTags(MKVTags tags) {
      List<byte> data = new List<byte>();
      byte[] ba;

      // 1
      complexTag[] cTag70 = new complexTag[] {
        new complexTag("TITLE", tags.TVShowName, tags.TVShowNameToggle),
        new complexTag("COMMENT", tags.grouping, tags.groupingToggle)
      };

      byte[] collection = CreateComplexTag("COLLECTION", 70, cTag70);

      // 2
      complexTag[] cTag50Album = new complexTag[] {
        new complexTag("TITLE", tags.album, tags.albumToggle),
        new complexTag("ARTIST", tags.albumArtist, tags.albumArtistToggle)
      };

      ba = CreateComplexTag("ALBUM", 50, cTag50Album);

      // 3
      complexTag[] cTag30Track = new complexTag[] {
        new complexTag("PART_NUMBER", tags.trackNumber.ToString(), tags.trackNumberToggle)
      };

      byte[] cTag30 = CreateComplexTag("TRACK", 30, cTag30Track);

      // 4
      complexTag[] cTag50Ep = new complexTag[] {
        new complexTag("PART_NUMBER", tags.TVEpisode.ToString(), tags.TVEpisodeToggle),
        new complexTag("TITLE", tags.TVEpisodeTitle, tags.TVEpisodeTitleToggle)
      };

      byte[] cTag50 = CreateComplexTag("EPISODE", 50, cTag50Ep);

      // 5
      complexTag[] cTag60s = new complexTag[] {
        new complexTag("PART_NUMBER", tags.TVSeason.ToString(), tags.TVSeasonToggle)
      };

      byte[] cTag60 = CreateComplexTag("SEASON", 60, cTag60s);

      foreach (byte b in collection)
        data.Add(b);

      foreach (byte b in ba)
        data.Add(b);

      foreach (byte b in cTag30)
        data.Add(b);

      foreach (byte b in cTag50)
        data.Add(b);

      foreach (byte b in cTag60)
        data.Add(b);

      return data.ToArray();
    }// End of CreateComplexTags

    /// <summary>
    /// Builds one Tag: ID 7373 and size, a Targets (63C0) holding TargetTypeValue groupNumber and
    /// TargetType groupName, then one SimpleTag per toggled entry. Returns an empty array when no
    /// entry is toggled with a value other than null, empty or "-1".
    /// </summary>
    static byte[] CreateComplexTag(string groupName, byte groupNumber, complexTag[] cTags) {
      int i;
      int y;

      byte[] b;
      List<byte> baTargets = new List<byte>();
      List<byte> baSimples = new List<byte>();

      byte[] bLen2, bLen, bToolLen;
      Boolean hasTitle = false;

      foreach (complexTag c in cTags)
        if ((c.toggle == true) && (c.tagValue != "") && (c.tagValue != null) && (c.tagValue != "-1"))
          hasTitle = true;

      if (hasTitle == false)
        return new byte[0];

      b = encoding.GetBytes(groupName);

      y = b.Length;

      bLen = CreateDataSizeField(y);

      // Targets payload: the 4-byte TargetTypeValue element plus, for TargetType, 2 ID bytes, the
      // size field and the name. Example: "EPISODE" is 7 bytes, so 7 + 1 + 6 = 14.
      bLen2 = CreateDataSizeField((y + (bLen.Length + 6)));

      // Targets header
      baTargets.Add(0x63);
      baTargets.Add(0xC0);

      for (i = bLen2.Length - 1; i >= 0; i--)
        baTargets.Add(bLen2[i]);

      baTargets.Add(0x68);
      baTargets.Add(0xCA);
      baTargets.Add(0x81);
      baTargets.Add(groupNumber);
      baTargets.Add(0x63);
      baTargets.Add(0xCA);

      for (i = bLen.Length - 1; i >= 0; i--)
        baTargets.Add(bLen[i]);

      foreach (byte bb in b)
        baTargets.Add(bb);

      foreach (complexTag c in cTags) {
        if (c.toggle == true)
          CreateNameValue(ref baSimples, c.tagName, c.tagValue);
      }

      {
        int z = baSimples.Count + baTargets.Count;

        bToolLen = CreateDataSizeField(z);

        b = new byte[z + (2 + bToolLen.Length)];

        i = 0;
        b[i++] = 0x73;
        b[i++] = 0x73;

        for (y = bToolLen.Length - 1; y >= 0; y--)
          b[i++] = bToolLen[y];

        foreach (byte bb in baTargets)
          b[i++] = bb;

        foreach (byte bb in baSimples)
          b[i++] = bb;
      }

      return b;
    }// End of CreateComplexTag
    /// <summary>
    /// Builds the untargeted Tag. Its Targets holds only TargetTypeValue 50 (0x32) and no
    /// TargetType, so ReadTag reads these names without a prefix. Several fields are written under
    /// more than one name, which DecodeTag maps back to one field, and unrecognised SimpleTags
    /// follow under the names ReadTag gave them. Always returns at least the 10-byte Tag with its
    /// Targets, even when no value is written.
    /// </summary>
    static byte[] CreateSimpleTags(MKVTags tags) {
      List<byte> data = new List<byte>();

      byte[] toolData, buffer;
      int i, j;

      // tag header 
      data.Add(0x63);
      data.Add(0xC0);
      data.Add(0x84);
      data.Add(0x68);
      data.Add(0xCA);
      data.Add(0x81);
      data.Add(0x32);

      // Add tags
      // All we are dealing with here is simple string tags
      if (tags.nameToggle)
        CreateNameValue(ref data, "TITLE", tags.name);

      if (tags.artistToggle)
        CreateNameValue(ref data, "ARTIST", tags.artist);

      if (tags.artistToggle)
        CreateNameValue(ref data, "ACTOR", tags.artist);

      if (tags.directorToggle)
        CreateNameValue(ref data, "DIRECTOR", tags.director);

      if (tags.producerToggle)
        CreateNameValue(ref data, "PRODUCER", tags.producer);

      if (tags.screenwriterToggle)
        CreateNameValue(ref data, "SCREENPLAY_BY", tags.screenWriter);

      if (tags.screenwriterToggle)
        CreateNameValue(ref data, "WRITTEN_BY", tags.screenWriter);

      if (tags.studioToggle)
        CreateNameValue(ref data, "PRODUCTION_STUDIO", tags.studio);

      if (tags.commentToggle)
        CreateNameValue(ref data, "COMMENT", tags.comment);

      if (tags.genreToggle)
        CreateNameValue(ref data, "GENRE", tags.genre);

      if (tags.releaseDateToggle)
        CreateNameValue(ref data, "DATE_RELEASED", tags.releaseDate);

      if (tags.releaseDateToggle)
        CreateNameValue(ref data, "DATE_RELEASE", tags.releaseDate);

      if (tags.releaseDateToggle)
        CreateNameValue(ref data, "DATE_RECORDED", tags.releaseDate);

      if (tags.kindToggle)
        CreateNameValue(ref data, "CONTENT_TYPE", tags.kind);

      if (tags.TVEpisodeToggle)
        CreateNameValue(ref data, "EPISODE.PART_NUM", tags.TVEpisode.ToString());

      if (tags.TVSeasonToggle)
        CreateNameValue(ref data, "SEASON.PART_NUM", tags.TVSeason.ToString());

      if (tags.descriptionToggle)
        CreateNameValue(ref data, "DESCRIPTION", tags.description);

      if (tags.descriptionToggle)
        CreateNameValue(ref data, "SUMMARY", tags.description);

      if (tags.longDescriptionToggle)
        CreateNameValue(ref data, "SYNOPSIS", tags.longDescription);

      if (tags.contentRatingToggle)
        CreateNameValue(ref data, "LAW_RATING", tags.contentRating);

      if (tags.contentRatingToggle)
        CreateNameValue(ref data, "RATING", tags.contentRating);

      if (tags.sortNameToggle)
        CreateNameValue(ref data, "SORT_WITH", tags.sortName);

      if (tags.copyrightToggle)
        CreateNameValue(ref data, "COPYRIGHT", tags.copyright);

      if (tags.IMDBToggle)
        CreateNameValue(ref data, "IMDB", tags.IMDB);

      if (tags.encodingToolToggle)
        CreateNameValue(ref data, "ENCODER", tags.encodingTool);

      if (tags.encodedByToggle)
        CreateNameValue(ref data, "ENCODED_BY", tags.encodedBy);

      if (tags.keywordsToggle)
        CreateNameValue(ref data, "KEYWORDS", tags.keywords);

      // save all unknown tags
      foreach (tagData u in listOfUnknownTags) {
        CreateNameValue(ref data, u.tagName, u.tagString);
      }// End of foreach - Unknown tags

      // Save the number of bytes in the tool structure for the header
      toolData = CreateDataSizeField(data.Count);

      // Setup byte array for tags
      buffer = new byte[data.Count + toolData.Length + 2];

      i = 0;
      buffer[i++] = 0x73;
      buffer[i++] = 0x73;

      // Write the length of the tool data block
      for (j = toolData.Length - 1; j >= 0; j--)
        buffer[i++] = toolData[j];

      // Now write out the tool data
      foreach (byte d in data)
        buffer[i++] = d;

      if (debugging)
        debugFile.WriteLine("Created simple tags of length " + dah(buffer.Length));

      return buffer;
    }// End of CreateSimpleTags

    /// <summary>
    /// Appends one SimpleTag (67C8) holding TagName (45A3) and TagString (4487), the IDs
    /// ReadSimpleTag reads. A null, empty or "-1" value writes nothing. Example: "GENRE" = "Drama"
    /// gives a 16-byte payload ((5 + 1 + 2) + (5 + 1 + 2)) and 19 bytes in all.
    /// </summary>
    static void CreateNameValue(ref List<byte> byteArray, string name, string value) {
      if (value == null || value == "" || value == "-1") {
        return;
      }

      byteArray.Add(0x67);
      byteArray.Add(0xC8);

      byte[] nameLen, valueLen, toolSubLen;
      byte[] t = encoding.GetBytes(value);

      nameLen = CreateDataSizeField(name.Length);

      valueLen = CreateDataSizeField(t.Length);

      toolSubLen = CreateDataSizeField((name.Length + nameLen.Length + 2) + (t.Length + valueLen.Length + 2));

      for (int g = toolSubLen.Length - 1; g >= 0; g--) {
        byteArray.Add(toolSubLen[g]);
      }

      byteArray.Add(0x45);
      byteArray.Add(0xA3);

      for (int g = nameLen.Length - 1; g >= 0; g--) {
        byteArray.Add(nameLen[g]);
      }

      t = encoding.GetBytes(name);

      for (int i = 0; i < t.Length; i++) {
        byteArray.Add(t[i]);
      }

      byteArray.Add(0x44);
      byteArray.Add(0x87);

      for (int g = valueLen.Length - 1; g >= 0; g--) {
        byteArray.Add(valueLen[g]);
      }

      t = encoding.GetBytes(value);

      for (int i = 0; i < t.Length; i++) {
        byteArray.Add(t[i]);
      }
    }// End of CreateNameValue

    /// <summary>
    /// Builds the whole Tags element. It contains the simple tags, the target-level tags, and the
    /// raw UID-targeted Tags kept from the file, in that order. Returns null only when all three
    /// are empty.
    /// </summary>
    static byte[] CreateTags(MKVTags tags) {
      byte[] baSimpleTags = CreateSimpleTags(tags);
      byte[] baComplexTags = CreateComplexTags(tags);

      if ((baSimpleTags.Length == 0) && (listOfTags.Count == 0) && (baComplexTags.Length == 0))
        return null;

      byte[] preserveTags, buffer, bufferLen;
      int i, j;
      int combinedLen = 0;

      // The kept Tags are copied back in the order they were read.
      foreach (byte[] b in listOfTags)
        combinedLen += b.Length;

      preserveTags = new byte[combinedLen];

      i = 0;
      foreach (byte[] b in listOfTags) {
        b.CopyTo(preserveTags, i);

        i += b.Length;
      }

      int dataLen = baSimpleTags.Length + baComplexTags.Length + preserveTags.Length;

      bufferLen = CreateDataSizeField(dataLen);

      buffer = new byte[dataLen + (bufferLen.Length + 4)];

      i = 0;
      buffer[i++] = 0x12;
      buffer[i++] = 0x54;
      buffer[i++] = 0xC3;
      buffer[i++] = 0x67;

      for (j = bufferLen.Length - 1; j >= 0; j--)
        buffer[i++] = bufferLen[j];

      foreach (byte b in baSimpleTags)
        buffer[i++] = b;

      foreach (byte b in baComplexTags)
        buffer[i++] = b;

      foreach (byte b in preserveTags)
        buffer[i++] = b;

      if (debugging)
        debugFile.WriteLine("Created tags of length " + dah(buffer.Length));

      return buffer;
    }// End of CreateTags

    /// <summary>
    /// Fills tag1's untoggled fields from tag2, the values read from the file, and toggles them, so
    /// a write keeps existing tags the caller did not set. Strings count as present when not null,
    /// integers when not -1, the marker FillTags uses. Chapters, cover art and the KodiNFO
    /// attachment are not merged.
    /// </summary>
    static void MergeTags(ref MKVTags tag1, MKVTags tag2) {
      // for each tag that was not read from the file, revert back to previous data in out tags structure
      // this prevents accidentally blanking out a tag that we don't know how to
      // write, but we knew how to read
      if ((tag1.albumToggle == false) && (tag2.album != null)) {
        tag1.album = tag2.album;
        tag1.albumToggle = true;
      }

      if ((tag1.albumArtistToggle == false) && (tag2.albumArtist != null)) {
        tag1.albumArtist = tag2.albumArtist;
        tag1.albumArtistToggle = true;
      }

      if ((tag1.groupingToggle == false) && (tag2.grouping != null)) {
        tag1.grouping = tag2.grouping;
        tag1.groupingToggle = true;
      }

      if ((tag1.TVShowNameToggle == false) && (tag2.TVShowName != null)) {
        tag1.TVShowName = tag2.TVShowName;
        tag1.TVShowNameToggle = true;
      }

      if ((tag1.TVSeasonToggle == false) && (tag2.TVSeason != -1)) {
        tag1.TVSeason = tag2.TVSeason;
        tag1.TVSeasonToggle = true;
      }

      if ((tag1.TVEpisodeToggle == false) && (tag2.TVEpisode != -1)) {
        tag1.TVEpisode = tag2.TVEpisode;
        tag1.TVEpisodeToggle = true;
      }

      if ((tag1.TVEpisodeTitleToggle == false) && (tag2.TVEpisodeTitle != null)) {
        tag1.TVEpisodeTitle = tag2.TVEpisodeTitle;
        tag1.TVEpisodeTitleToggle = true;
      }

      if ((tag1.trackNumberToggle == false) && (tag2.trackNumber != -1)) {
        tag1.trackNumber = tag2.trackNumber;
        tag1.trackNumberToggle = true;
      }

      if ((tag1.nameToggle == false) && (tag2.name != null)) {
        tag1.name = tag2.name;
        tag1.nameToggle = true;
      }

      if ((tag1.artistToggle == false) && (tag2.artist != null)) {
        tag1.artist = tag2.artist;
        tag1.artistToggle = true;
      }

      if ((tag1.directorToggle == false) && (tag2.director != null)) {
        tag1.director = tag2.director;
        tag1.directorToggle = true;
      }

      if ((tag1.producerToggle == false) && (tag2.producer != null)) {
        tag1.producer = tag2.producer;
        tag1.producerToggle = true;
      }

      if ((tag1.screenwriterToggle == false) && (tag2.screenWriter != null)) {
        tag1.screenWriter = tag2.screenWriter;
        tag1.screenwriterToggle = true;
      }

      if ((tag1.studioToggle == false) && (tag2.studio != null)) {
        tag1.studio = tag2.studio;
        tag1.studioToggle = true;
      }

      if ((tag1.commentToggle == false) && (tag2.comment != null)) {
        tag1.comment = tag2.comment;
        tag1.commentToggle = true;
      }

      if ((tag1.genreToggle == false) && (tag2.genre != null)) {
        tag1.genre = tag2.genre;
        tag1.genreToggle = true;
      }

      if ((tag1.releaseDateToggle == false) && (tag2.releaseDate != null)) {
        tag1.releaseDate = tag2.releaseDate;
        tag1.releaseDateToggle = true;
      }

      if ((tag1.kindToggle == false) && (tag2.kind != null)) {
        tag1.kind = tag2.kind;
        tag1.kindToggle = true;
      }

      if ((tag1.descriptionToggle == false) && (tag2.description != null)) {
        tag1.description = tag2.description;
        tag1.descriptionToggle = true;
      }

      if ((tag1.longDescriptionToggle == false) && (tag2.longDescription != null)) {
        tag1.longDescription = tag2.longDescription;
        tag1.longDescriptionToggle = true;
      }

      if ((tag1.contentRatingToggle == false) && (tag2.contentRating != null)) {
        tag1.contentRating = tag2.contentRating;
        tag1.contentRatingToggle = true;
      }

      if ((tag1.sortNameToggle == false) && (tag2.sortName != null)) {
        tag1.sortName = tag2.sortName;
        tag1.sortNameToggle = true;
      }

      if ((tag1.copyrightToggle == false) && (tag2.copyright != null)) {
        tag1.copyright = tag2.copyright;
        tag1.copyrightToggle = true;
      }

      if ((tag1.encodingToolToggle == false) && (tag2.encodingTool != null)) {
        tag1.encodingTool = tag2.encodingTool;
        tag1.encodingToolToggle = true;
      }

      if ((tag1.encodedByToggle == false) && (tag2.encodedBy != null)) {
        tag1.encodedBy = tag2.encodedBy;
        tag1.encodedByToggle = true;
      }

      if ((tag1.IMDBToggle == false) && (tag2.IMDB != null)) {
        tag1.IMDB = tag2.IMDB;
        tag1.IMDBToggle = true;
      }

      if ((tag1.keywordsToggle == false) && (tag2.keywords != null)) {
        tag1.keywords = tag2.keywords;
        tag1.keywordsToggle = true;
      }
    }// End of MergeTags

    /// <summary>
    /// Decodes what the scan located: each Tag inside Tags goes to ReadTag and other children are
    /// skipped; then attachments, cover art, the KodiNFO attachment and chapters are read and Info
    /// values copied. TV season, episode and track start at -1 so MergeTags can tell them from
    /// values read.
    /// </summary>
    static MKVTags FillTags(Boolean readOnly) {
      int len;

      MKVTags tags = new MKVTags();

      tags.TVEpisode = -1;
      tags.TVSeason = -1;
      tags.trackNumber = -1;

      if (tagsOffset != -1) {
        dumpLevel++;

        // Skips the 4-byte Tags ID to read its size; len receives the size field's width.
        br.BaseStream.Seek(tagsOffset + 4, SeekOrigin.Begin);

        long tagLen = GetDataSize(out len);

        if (debugging)
          debugFile.WriteLine(dumpLevel + "\tTags\t" + dah(tagsOffset) + "\t" + dah(tagLen + len + 4));

        dumpLevel++;

        long newEnd = br.BaseStream.Position;

        while (br.BaseStream.Position < (newEnd + tagLen)) {
          MKID m = GetID();

          if (m.ID == "7373") {
            if (debugging)
              debugFile.WriteLine(dumpLevel + "\tTag\t" + dah(m.offset) + "\t" + dah(m.len + m.IDLen + m.dsLen));

            dumpLevel++;
            ReadTag(m.len, ref tags);
            dumpLevel--;
          } else
            br.BaseStream.Seek(m.len, SeekOrigin.Current);
        }// End of while

        dumpLevel--;
      }// End of if - file has tags

      GetAttachments();

      tags.coverArt = GetCoverArt(tags, readOnly);

      tags.KodiNFO = GetKodiNFO(tags);

      tags.chapters = GetChapters();

      // Duration ticks times the scale, divided by 1,000,000: 120000.0 ticks at the default scale
      // of 1000000 gives 120000, milliseconds for Matroska's nanosecond scale.
      tags.duration = (long)((duration * timecodeScale) / 1000000.0);

      tags.title = title;
      tags.MuxApp = muxingApp;
      tags.WriteApp = writingApp;

      dumpLevel--;

      return tags;
    }// End of FillTags

    /// <summary>
    /// Maps one tag name, prefixed by its TargetType when there was one, to an MKVTags field,
    /// returning false for names it does not know. Several names share a field, and the last one
    /// read wins. For numeric fields int.TryParse sets 0 when the text does not parse, replacing
    /// the -1 marker.
    /// </summary>
    static Boolean DecodeTag(ref MKVTags tags, string tagName, string tagValue) {
      switch (tagName) {
        case "NAME":
          tags.name = tagValue;
          break;
        case "TITLE":
          tags.name = tagValue;
          break;
        case "ARTIST":
          tags.artist = tagValue;
          break;
        case "ACTOR":
          tags.artist = tagValue;
          break;
        case "DIRECTOR":
          tags.director = tagValue;
          break;
        case "PRODUCER":
          tags.producer = tagValue;
          break;
        case "WRITTEN_BY":
          tags.screenWriter = tagValue;
          break;
        case "SEASON.PART_NUMBER":
        case "SEASON.PART_NUM":
          int.TryParse(tagValue, out tags.TVSeason);
          break;
        case "EPISODE.PART_NUMBER":
        case "EPISODE.PART_NUM":
          int.TryParse(tagValue, out tags.TVEpisode);
          break;
        case "EPISODE.TITLE":
          tags.TVEpisodeTitle = tagValue;
          break;
        case "TRACK.PART_NUMBER":
          int.TryParse(tagValue, out tags.trackNumber);
          break;
        case "COLLECTION.TITLE":
          tags.TVShowName = tagValue;
          break;
        case "COLLECTION.COMMENT":
          tags.grouping = tagValue;
          break;
        case "ALBUM.TITLE":
          tags.album = tagValue;
          break;
        case "ALBUM.ARTIST":
          tags.albumArtist = tagValue;
          break;
        case "SCREENPLAY_BY":
          tags.screenWriter = tagValue;
          break;
        case "PRODUCTION_STUDIO":
          tags.studio = tagValue;
          break;
        case "COMMENT":
          tags.comment = tagValue;
          break;
        case "GENRE":
          tags.genre = tagValue;
          break;
        case "DATE_RELEASED":
          tags.releaseDate = tagValue;
          break;
        case "DATE_RECORDED":
          tags.releaseDate = tagValue;
          break;
        case "DATE_RELEASE":
          tags.releaseDate = tagValue;
          break;
        case "CONTENT_TYPE":
          tags.kind = tagValue;
          break;
        case "SUMMARY":
          tags.description = tagValue;
          break;
        case "DESCRIPTION":
          tags.description = tagValue;
          break;
        case "SYNOPSIS":
          tags.longDescription = tagValue;
          break;
        case "RATING":
        case "LAW_RATING":
          tags.contentRating = tagValue;
          break;
        case "SORT_WITH":
          tags.sortName = tagValue;
          break;
        case "COPYRIGHT":
          tags.copyright = tagValue;
          break;
        case "IMDB":
          tags.IMDB = tagValue;
          break;
        case "ENCODER":
          tags.encodingTool = tagValue;
          break;
        case "ENCODED_BY":
          tags.encodedBy = tagValue;
          break;
        case "KEYWORDS":
          tags.keywords = tagValue;
          break;
        default:
          return false;
      }// End of switch

      return true;
    }// End of DecodeTag

    /// <summary>
    /// Reads the Targets payload of len bytes, starting just past its header, into a targetData.
    /// </summary>
    static targetData ReadTargets(long len) {
      MKID m;
      long pos;

      targetData td = new targetData();

      pos = br.BaseStream.Position + len;

      dumpLevel++;

      while (br.BaseStream.Position < pos) {
        m = GetID();

        switch (m.ID) {
          case "68CA":   // TargetTypeValue
            td.TargetTypeValue = (uint)ReadNumber(m.len);
            break;
          case "63CA":   // TargetType
            td.TargetType = ReadString(m.len);
            break;
          case "63C5":   // TagTrackUID
            td.TagTrackUID = (uint)ReadNumber(m.len);
            break;
          case "63C9":   // TagEditionUID
            td.TagEditionUID = (uint)ReadNumber(m.len);
            break;
          case "63C4":   // TagChapterUID
            td.TagChapterUID = (uint)ReadNumber(m.len);
            break;
          case "63C6":   // TagAttachmentUID
            td.TagAttachmentUID = (uint)ReadNumber(m.len);
            break;
        }// End of switch - target IDs
      }// End of while

      dumpLevel--;

      return td;
    }// End of ReadTargets

    /// <summary>
    /// Reads one SimpleTag's payload, entered with the stream just past its header; other children,
    /// nested SimpleTags included, are skipped. A missing TagName or TagString stays null.
    /// </summary>
    static tagData ReadSimpleTag(MKID mki) {
      // SimpleTag is linear by nature, so no need to recursively look into SimpleTag
      // Tried to use the BinaryReader PeekChar method, but couldn't guarantee it would not pick up character data

      tagData td = new tagData();

      long pos = br.BaseStream.Position + mki.len;

      while (br.BaseStream.Position < pos) {
        mki = GetID();

        switch (mki.ID) {
          case "45A3":   // TagName

            td.tagName = ReadString(mki.len);

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\tTag Name\t" + dah(mki.offset) + "\t" + dah(mki.len + mki.IDLen + mki.dsLen) + "\t" + td.tagName);

            break;

          case "4487":   // TagString

            td.tagString = ReadString(mki.len);

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\tTag Value\t" + dah(mki.offset) + "\t" + dah(mki.len + mki.IDLen + mki.dsLen) + "\t" + td.tagString);

            break;

          default:

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\t" + mki.ID + "\t" + dah(mki.offset) + "\t" + dah(mki.len + mki.IDLen + mki.dsLen));

            br.BaseStream.Seek(mki.len, SeekOrigin.Current);

            break;
        }// End of switch
      }// End of while

      return td;
    }// End of ReadSimpleTag

    /// <summary>
    /// Decodes one Tag and appends its SimpleTags to tags or to the unknown list. A Tag aimed at a
    /// specific track, edition, chapter or attachment is kept as raw bytes in listOfTags and
    /// written back unchanged.
    /// </summary>
    static void ReadTag(long len, ref MKVTags tags) {
      dumpLevel += 2;

      long endPos = br.BaseStream.Position + len;
      // Start of the Tag's own header, taken from the GetID call FillTags made just before;
      // startLen is the whole Tag.
      long startPos = br.BaseStream.Position - IDPlusLen;
      long startLen = len + IDPlusLen;

      string tName = "";

      MKID mki;
      targetData td;
      List<tagData> tdList = new List<tagData>();

      string tagType = "";

      while (br.BaseStream.Position < endPos) {
        mki = GetID();

        switch (mki.ID) {
          case "63C0":   // Targets

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\tTarget\t" + dah(mki.offset) + "\t" + dah(mki.len + mki.IDLen + mki.dsLen));

            td = new targetData();
            td = ReadTargets(mki.len);

            tagType = "";

            if (td.TagTrackUID != 0 || td.TagEditionUID != 0 || td.TagChapterUID != 0 || td.TagAttachmentUID != 0) {
              // Rereads the whole Tag from its header, which also leaves the stream at the Tag's
              // end, where FillTags continues.
              br.BaseStream.Position = startPos;
              listOfTags.Add(br.ReadBytes(ClampToRemaining(startLen)));

              return;
            }
            tagType = td.TargetType;

            break;

          case "67C8":   // SimpleTag

            // read till end of Tag element
            tdList.Add(ReadSimpleTag(mki));

            if (debugging)
              debugFile.WriteLine((dumpLevel - 1) + "\tSimple Tag\t" + dah(mki.offset) + "\t" + dah(mki.len + mki.IDLen + mki.dsLen));

            break;

          default:

            if (debugging)
              debugFile.WriteLine(dumpLevel + "\t" + mki.ID + "\t" + dah(mki.offset) + "\t" + dah(mki.len + mki.IDLen + mki.dsLen));

            br.BaseStream.Seek(mki.len, SeekOrigin.Current);

            break;
        }// End of switch - Tag element ID
      }// End of while - one tag element

      // In MKV Tags Spec - TargetType is ignored by the player and only used for tagging by humans
      // TargetTypeValue is the real value, and the default is 50
      // TargetType for 50 is "ALBUM"
      // TargetType for 30 is "TRACK"
      // TargetType for 70 is "COLLECTION"

      foreach (tagData t in tdList) {
        tName = "";

        // Example: TargetType "EPISODE" and name "TITLE" give "EPISODE.TITLE"; with no TargetType
        // the name is used alone.
        if (t.tagName != "") {
          if ((tagType != null) && (tagType != ""))
            tName = tagType + "." + t.tagName;
          else
            tName = t.tagName;

          if (DecodeTag(ref tags, tName, t.tagString) == false) {
            tagData savedAsSucks = new tagData(tName, t.tagString);

            listOfUnknownTags.Add(savedAsSucks);
          }// end of if - unknown tag
        }// End of if - tagName has value

        tName = "";
      }// End of for - Read each tagName/tagString pair

      dumpLevel -= 2;

      return;
    }// End of ReadTag

    /// <summary>
    /// Adds len to the Segment's size field, keeping the field's width, and raises when the new
    /// size needs a wider field; zero does nothing. The 4 skips the Segment's 4-byte ID. Example:
    /// 1,000,000 in a 4-byte field grows by 500 to 1,000,500 in the same 4 bytes; a 4-byte field
    /// holds at most 0xFFFFFFF.
    /// </summary>
    static void IncreaseSegmentSize(long len) {
      if (debugging)
        debugFile.WriteLine("Increasing segment by " + dah(len));

      if (len == 0)
        return;

      br.BaseStream.Seek(segmentOffset + 4, SeekOrigin.Begin);

      int lenLen;
      long sLen = GetDataSize(out lenLen);

      bw.BaseStream.Seek(segmentOffset + 4, SeekOrigin.Begin);

      sLen += len;

      if (PutDataSize(sLen) == false)
        RaiseCustomException("Can't increase size of Segment Element");

      if (debugging)
        debugFile.WriteLine("Segment size increased to " + dah(sLen));

      bw.Flush();

      return;
    }// End of IncreaseSegmentSize

    /// <summary>
    /// Turns blockLength bytes at offset, or at bw's position when skipSeek is true, into a Void,
    /// writing only its ID and size and leaving the payload bytes as they are; the Void is added to
    /// voids. Example: 20 bytes give an ID, a 1-byte size and 18 payload bytes; 128 bytes give an
    /// ID, a 2-byte size and 125. A span running past the file end is cut to fit.
    /// </summary>
    static long CreateVoid(long offset, long blockLength, Boolean skipSeek = false) {
      if (debugging)
        debugFile.WriteLine("Creating void at " + dah(offset) + " for " + dah(blockLength));

      if (skipSeek != true)
        bw.BaseStream.Seek(offset, SeekOrigin.Begin);

      int dataLenSize;
      voidSegment vs = new voidSegment();

      // Minus one for the void element ID byte
      blockLength--;

      // Get the dataLen field size
      dataLenSize = GetDataSizeLength(blockLength);

      // Minus the size of the dataLen field
      blockLength -= dataLenSize;

      vs.offset = bw.BaseStream.Position;

      if ((blockLength + vs.offset) > bw.BaseStream.Length)
        blockLength = bw.BaseStream.Length - vs.offset;

      bw.Write((byte)0xEC);
      PutDataSize(blockLength, true, dataLenSize);

      vs.len = bw.BaseStream.Position - vs.offset + blockLength;

      voids.Add(vs);

      return blockLength + dataLenSize + 1;
    }// End of CreateVoid

    /// <summary>
    /// Size of the element at offset plus every Void directly after it, found by checking the next
    /// byte for the Void ID and recursing.
    /// </summary>
    static long GetCollapsedBlockSize(long offset) {
      br.BaseStream.Seek(offset, SeekOrigin.Begin);

      MKID mki = GetID();

      long ret = mki.IDLen + mki.dsLen + mki.len;

      br.BaseStream.Seek(mki.len, SeekOrigin.Current);

      if ((br.BaseStream.Position < br.BaseStream.Length) && ((byte)br.ReadByte() == 0xEC))
        ret += GetCollapsedBlockSize(offset + ret);

      return ret;
    }// End of GetCollapsedBlockSize

    /// <summary>
    /// Turns the element at offset into a Void with an 8-byte size field and, when the next element
    /// is a Void, merges it into the same span and returns true so the caller repeats. Returns
    /// false once nothing follows to merge, after converting the element if it was not already a
    /// Void, or when it is the last element in the file. The span needs at least 9 bytes for the
    /// new header.
    /// </summary>
    static Boolean ExpandBlock(long offset) {
      if (debugging)
        debugFile.WriteLine("Expanding block at " + dah(offset));

      br.BaseStream.Seek(offset, SeekOrigin.Begin);

      MKID mki = GetID();

      long s;

      long fullLen = br.BaseStream.Position - offset;

      br.BaseStream.Seek(mki.len, SeekOrigin.Current);

      int fieldLen;

      byte[] dataSize;
      int x;

      // if this is the last block in the file
      if (br.BaseStream.Position >= br.BaseStream.Length) {
        if (debugging)
          debugFile.WriteLine("Last block in the file");

        bw.BaseStream.Seek(offset, SeekOrigin.Begin);

        s = mki.len + mki.IDLen + mki.dsLen;

        if ((s + offset) > bw.BaseStream.Length)
          s = bw.BaseStream.Length - offset;

        bw.Write((byte)0xEC);

        dataSize = CreateDataSizeField(s - 9, 8);

        for (x = dataSize.Length - 1; x >= 0; x--)
          bw.Write(dataSize[x]);

        bw.Flush();

        return false;
      }

      if ((byte)br.ReadByte() == 0xEC) {
        s = GetDataSize(out fieldLen);

        if (debugging)
          debugFile.WriteLine("Adding void at " + dah(br.BaseStream.Position - 1) + " for length " + dah(s));

        // New payload: old payload, the next Void's size field and payload, this element's header
        // and the next Void's ID, minus the 9-byte new header. Example: a 65-byte SeekHead (5-byte
        // header, 60 payload) before a 32-byte Void with a 1-byte size gives 60 + 30 + 1 + 5 - 8 =
        // 88, a 97-byte Void.
        mki.len = mki.len + s + fieldLen + fullLen - 8;

        bw.BaseStream.Position = offset;
        bw.Write((byte)0xEC);

        dataSize = CreateDataSizeField(mki.len, 8);

        for (x = dataSize.Length - 1; x >= 0; x--)
          bw.Write(dataSize[x]);

        bw.Flush();

        return true;
      } else {
        if (mki.ID != "EC") {
          if (debugging)
            debugFile.WriteLine("Turning the block into a void");

          // The ID width is the hex text length halved; the whole span minus the 9-byte header
          // becomes the payload.
          mki.len += (long)Math.Ceiling(mki.ID.Length / 2.0) - 9 + (long)mki.dsLen;

          dataSize = CreateDataSizeField(mki.len, 8);

          bw.BaseStream.Position = offset;

          bw.Write((byte)0xEC);

          for (x = dataSize.Length - 1; x >= 0; x--)
            bw.Write(dataSize[x]);

          bw.Flush();
        }

        return false;
      }// End of else
    }// End of ExpandBlock

    /// <summary>
    /// Puts data at offset or, when it does not fit, at the end of the file, updating offset. The
    /// old block and following Voids are first merged into one Void; data fits when it fills that
    /// span exactly or leaves at least 3 bytes, which become a new Void. Returns the bytes
    /// appended, 0 when written in place. An offset of -1 always appends, and when appending the
    /// old span stays a Void.
    /// </summary>
    static long ReplaceBlock(ref long offset, byte[] data) {
      long res = 0;
      int dataSizeLen;

      if (debugging)
        debugFile.WriteLine("ReplaceBlock at " + dah(offset) + " with data of length " + dah(data.Length));

      if (offset != -1) {
        do { }
        while (ExpandBlock(offset));

        br.BaseStream.Seek(offset + 1, SeekOrigin.Begin);

        // The merged Void has a 1-byte ID, so its size field starts at offset + 1; res ends up as
        // the span's full length.
        res = GetDataSize(out dataSizeLen);

        if (debugging)
          debugFile.WriteLine("Length of expanded block = " + dah(res));

        res += dataSizeLen;
        res += 1;
      }

      if ((offset != -1) && ((res >= (data.Length + 3)) || (res == data.Length))) {
        if (debugging)
          debugFile.WriteLine("It fits in the existing location");

        bw.BaseStream.Seek(offset, SeekOrigin.Begin);
        bw.Write(data);

        if (res != data.Length) {
          res -= data.Length;
          // skipSeek places the Void right after the data just written; the offset argument is not
          // used.
          CreateVoid(0, res, true);
        }

        res = 0;
      }// end if - can fit in current offset

      else      // cannot fit in current offset
      {
        bw.BaseStream.Seek(0, SeekOrigin.End);

        offset = bw.BaseStream.Position;

        if (debugging)
          debugFile.WriteLine("It didn't fit, change it into a void and add it at the end " + dah(offset));

        bw.Write(data);

        bw.Flush();

        res = data.Length;
      }// End of Else - write out new block to the end of the file and void the previous location that the block existed at

      return res;
    }

    /// <summary>
    /// Reads an element header at the current position: the ID bytes, whose count IDLength takes
    /// from the first byte, then the size field. Example: 1A 45 DF A3 then 01 00 00 00 00 00 12 34
    /// gives ID "1A45DFA3", IDLen 4, dsLen 8 and len 4660. IDPlusLen is updated to the header's
    /// length.
    /// </summary>
    static MKID GetID() {
      MKID mki = new MKID();
      string ID;

      int iLen, ix;
      byte b;

      long tPos = 0;

      long tPos2 = tPos = br.BaseStream.Position;
      b = br.ReadByte();
      iLen = IDLength(b);

      ID = b.ToString("X");

      for (ix = 0; ix < (iLen - 1); ix++) {
        b = br.ReadByte();

        ID += b.ToString("X");
      }//End of for

      mki.ID = ID;
      mki.offset = tPos;
      mki.IDLen = (int)(br.BaseStream.Position - tPos);

      tPos = br.BaseStream.Position;
      mki.len = GetDataSize(out mki.dsLen);

      IDPlusLen = br.BaseStream.Position - tPos2;

      return mki;
    }

    /// <summary>
    /// Width from the first set bit: 0x80 to 0xFF give 1, 0x40 to 0x7F give 2, 0x20 to 0x3F give 3,
    /// anything lower 4. E.g. 0xEC gives 1 and 0x1A gives 4.
    /// </summary>
    static int IDLength(byte b) {
      byte d = (byte)(b >> 4);

      if (d >= 0x08) {
        return 1;
      } else if (d >= 0x04) {
        return 2;
      } else if (d >= 0x02) {
        return 3;
      } else {
        return 4;
      }//End of else
    }//End of IDLength

    /// <summary>
    /// Size fields may be up to 8 bytes: for a first byte below 0x10 the low nibble is tested the
    /// same way and 4 added, so 0x08 gives 5 and 0x01 gives 8.
    /// </summary>
    static int DataSizeLength(byte b) {
      byte d = (byte)(b >> 4);

      if (d == 0) {
        b <<= 4;

        return IDLength(b) + 4;
      } else {
        return IDLength(b);
      }
    }//End of DataSizeLength

    /// <summary>
    /// Reads a size field and clears its width marker bit; 0xFF, the all-ones 1-byte form, is
    /// rejected. Examples: 0x82 gives 2, and 40 7F gives 127. In an 8-byte field the first byte
    /// holds only the marker, so the value comes from the next 7 bytes.
    /// </summary>
    static long GetDataSize(out int fieldLen) {
      long sz = 0;
      int i;

      byte b = br.ReadByte();

      if (b == 0xFF)
        RaiseCustomException("Unknown length not supported at " + (br.BaseStream.Position - 1) + ".");

      fieldLen = DataSizeLength(b);

      if (fieldLen == 1)
        return (b & 0x7F);
      else if (fieldLen < 8)
        sz = b ^ (1 << (8 - fieldLen));

      for (i = 0; i < (fieldLen - 1); i++) {
        b = br.ReadByte();
        sz <<= 8;
        sz += b;
      }//End of for

      return sz;
    }//End of GetDataSize

    static int GetDataSizeLength(double len) {
      return (GetDataSizeLength((long)len));
    }// End of GetDataSizeLength

    /// <summary>
    /// Smallest width for len. 0x7F takes 2 bytes because its 1-byte form would be 0xFF, which
    /// GetDataSize rejects.
    /// </summary>
    static int GetDataSizeLength(long len) {
      if (len < 0x7F)
        return 1;
      else if (len <= 0x3FFF)
        return 2;
      else if (len <= 0x1FFFFF)
        return 3;
      else if (len <= 0xFFFFFFF)
        return 4;
      else if (len <= 0x7FFFFFFFF)
        return 5;
      else if (len <= 0x3FFFFFFFFFF)
        return 6;
      else if (len <= 0x1FFFFFFFFFFFF)
        return 7;
      else
        return 8;
    }//End of GetDataSizeLength

    /// <summary>
    /// Reads len bytes as a big-endian unsigned number, e.g. 0F 42 40 gives 1000000; a len of 0
    /// gives 0.
    /// </summary>
    static long ReadNumber(long len) {
      byte b;
      long val = 0;

      for (int i = 0; i < len; i++) {
        val <<= 8;
        b = br.ReadByte();
        val += (int)b;
      }//End of for

      return val;
    }//End of ReadNumber

    /// <summary>
    /// Writes a size field for len at bw's position, high byte first. With newBlock the width is
    /// forceDataLen or the minimal one. Otherwise br reads the field already at that position and
    /// its width is kept, and false is returned with nothing written when len needs more bytes than
    /// that. forceDataLen lets CreateVoid keep the width it used in its arithmetic.
    /// </summary>
    static Boolean PutDataSize(long len, Boolean newBlock = false, int forceDataLen = -1) {
      uint x, fieldLen;

      byte[] ba;

      if (forceDataLen == -1)
        fieldLen = (uint)GetDataSizeLength(len);
      else
        fieldLen = (uint)forceDataLen;

      if (newBlock)
        x = fieldLen;
      else {
        br.BaseStream.Position = bw.BaseStream.Position;

        x = (uint)DataSizeLength(br.ReadByte());
      }

      if (fieldLen > x)
        return false;

      ba = CreateDataSizeField(len, (int)x);

      for (var i = ba.Length - 1; i >= 0; i--)
        bw.Write(ba[i]);

      return true;
    }// End of PutDataSize

    /// <summary>
    /// Returns the size field low byte first, which callers reverse when writing, with the width's
    /// marker bit added to the value. Example: 300 at width 2 gives 0x412C, returned as 2C 41. A
    /// width outside 1 to 8 returns null.
    /// </summary>
    static byte[] CreateDataSizeField(long blockLength, int forceLen = 0) {
      byte[] datasizeArray;

      long ptr;
      int x;

      if (forceLen == 0)
        forceLen = GetDataSizeLength(blockLength);

      switch (forceLen) {
        case (1):
          ptr = 0x80 + blockLength;
          break;
        case (2):
          ptr = 0x4000 + blockLength;
          break;
        case (3):
          ptr = 0x200000 + blockLength;
          break;
        case (4):
          ptr = 0x10000000 + blockLength;
          break;
        case (5):
          ptr = 0x800000000 + blockLength;
          break;
        case (6):
          ptr = 0x40000000000 + blockLength;
          break;
        case (7):
          ptr = 0x2000000000000 + blockLength;
          break;
        case (8):
          ptr = 0x100000000000000 + blockLength;
          break;
        default:
          return null;
      }//End of switch

      datasizeArray = new byte[forceLen];

      for (x = 0; x < forceLen; x++)
        datasizeArray[x] = (byte)((ptr >> (8 * x)) & 0xFF);

      return datasizeArray;
    }// End of CreateDataSizeField

    /// <summary>
    /// Appends the 4 bytes of data high byte first, as CreateSeek's SeekID needs.
    /// </summary>
    static void AddIntToList(ref List<byte> listData, int data) {
      int i;

      byte[] bData = BitConverter.GetBytes(data);

      for (i = bData.Length - 1; i >= 0; i--)
        listData.Add(bData[i]);
    }// End AddIntToList

    /// <summary>
    /// Appends all 8 bytes of data high byte first, for SeekPosition.
    /// </summary>
    static void AddLongToList(ref List<byte> listData, long data) {
      int i;

      byte[] bData = BitConverter.GetBytes(data);

      for (i = bData.Length - 1; i >= 0; i--)
        listData.Add(bData[i]);
    }// End AddLongToList

    static byte[] NumberToByteArray(double num, int len) {
      return NumberToByteArray((long)num, len);
    }// End of NumberToByteArray  

    /// <summary>
    /// Returns the low len bytes of num high byte first, e.g. 1000000 with len 3 gives 0F 42 40.
    /// </summary>
    static byte[] NumberToByteArray(long num, int len) {
      int xLen;
      byte[] numVal = new byte[len];
      byte[] ba;

      ba = BitConverter.GetBytes(num);

      int i = 0;

      for (xLen = len - 1; xLen >= 0; xLen--)
        numVal[i++] = ba[xLen];

      return numVal;
    }// End of NumberToByteArray

    /// <summary>
    /// Reads len bytes, clamped to the file, and decodes them as UTF-8.
    /// </summary>
    static string ReadString(long len) {
      byte[] ba = br.ReadBytes(ClampToRemaining(len));

      return (new UTF8Encoding().GetString(ba));
    }//End of ReadString

    /// <summary>
    /// Limits a length to the bytes left in the file and to int range, so a corrupt size field
    /// cannot ask for more; a negative result becomes 0.
    /// </summary>
    static int ClampToRemaining(long len) {
      long remaining = br.BaseStream.Length - br.BaseStream.Position;

      if (len > remaining)
        len = remaining;

      if (len < 0)
        len = 0;

      return (int)Math.Min(len, (long)int.MaxValue);
    }//End of ClampToRemaining
  } // End of MKVLib

} // End of MKVLibrary namespace
