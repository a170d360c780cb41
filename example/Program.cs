using System;
using MKVLibrary;

// Prints the tags of an mkv file. With a second argument, first writes it as the file's name.
class Program {
  /// <summary>
  /// With a second argument the write comes first, so the tags printed below already show the new
  /// name. args[0] is needed on both paths.
  /// </summary>
  static void Main(string[] args) {
    if (args.Length > 1) {
      MKVLib.MKVTags newTags = new MKVLib.MKVTags();

      newTags.name = args[1];
      // Only toggled fields are written. The rest of this otherwise empty MKVTags leaves the
      // file's values as they are.
      newTags.nameToggle = true;

      MKVLib.WriteMKV(args[0], newTags);
    }

    MKVLib.MKVTags tags = MKVLib.ReadMKVTags(args[0]);

    Console.WriteLine("MKVLib " + MKVLib.MKVGetVersion());

    foreach (var field in typeof(MKVLib.MKVTags).GetFields()) {
      object value = field.GetValue(tags);

      // Ints equal to -1 are skipped, while every string and long is printed. Chapters and
      // attachments are handled by the loops below.
      if (value is string || (value is int && (int)value != -1) || value is long)
        Console.WriteLine(field.Name + ": " + value);
    }

    // chapters is null when the file has none.
    if (tags.chapters != null)
      foreach (MKVLib.chapData c in tags.chapters)
        Console.WriteLine("chapter: " + c.title + " " + c.startTime + " ms - " + c.endTime + " ms");

    foreach (MKVLib.coverData cd in new MKVLib.coverData[] { tags.coverArt, tags.KodiNFO })
      if (cd.data != null)
        Console.WriteLine("attachment: " + cd.filename + " (" + cd.mimeType + ") " + cd.data.Length + " bytes");
  }// End of Main
}// End of Program
