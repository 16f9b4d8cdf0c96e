using System.IO;

namespace Zensaro.Data.Calvin {
  public static class CalvinFile {

    /// <summary>
    /// Rewrites the file in place by reading a temporary copy of it and writing fresh contents over
    /// the original.
    /// </summary>
    public static void Compact(string filename){
      string tempFile = Path.GetTempFileName();
      // The copy must finish before the original is truncated by FileMode.Create below, or the
      // source data would be lost.
      File.Copy(filename, tempFile, true);
      using (FileStream fsin = new FileStream(tempFile, FileMode.Open, FileAccess.Read)) {
        using (FileStream fsout = new FileStream(filename, FileMode.Create, FileAccess.Write)) {
          CalvinProcessor.IsBufferPooled = true;
          CalvinData data;
          CalvinProcessor input = CalvinProcessor.OpenCalvinData(fsin, out data);
          CalvinProcessor output = CalvinProcessor.CreateCalvinData(fsout, data.DataHeader);
          input.CopyDataGroups(output);
        }
      }
      // The temporary copy is deleted only after both streams close; if an exception is thrown it
      // stays on disk.
      File.Delete(tempFile);
    }
  }
}
