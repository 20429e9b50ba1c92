/*
 * Opens embedded resources of the executing assembly as streams and turns them into frozen
 * bitmaps, UTF-8 text or the main window. One catalog name is served from its gzip-compressed
 * resource and decompressed while it is read. Each loader disposes the stream once loading
 * finishes.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

internal static class Assets {
  public static Stream Open(string name) {
    var assembly=Assembly.GetExecutingAssembly();
    // PreviewCatalog.json is stored gzip-compressed; every view must read the decompressed bytes.
    if(name=="PreviewCatalog.json"){ var gz=assembly.GetManifestResourceStream("PreviewCatalog.json.gz"); if(gz!=null) return new GZipStream(gz,CompressionMode.Decompress); }
    // If the compressed catalog is absent, the plain name is tried here as well. Any resource that
    // is still missing ends in FileNotFoundException, and throwMissing returns Stream so it can
    // stand after ??.
    return assembly.GetManifestResourceStream(name) ?? throwMissing(name);
  }
  static Stream throwMissing(string name) { throw new FileNotFoundException("Не найден встроенный ресурс: "+name); }
  /// <summary>
  /// OnLoad makes EndInit read every byte, so the stream can be disposed when the using block ends.
  /// Freeze makes the bitmap read-only and usable from other threads.
  /// </summary>
  public static System.Windows.Media.Imaging.BitmapImage Picture(string name) { using(var stream=Open(name)){ var image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.StreamSource=stream; image.EndInit(); image.Freeze(); return image; } }
  public static string Text(string name) { using(var reader=new StreamReader(Open(name),System.Text.Encoding.UTF8)) return reader.ReadToEnd(); }
  public static System.Windows.Window Window() { using(var stream=Open("MainWindow.xaml")) return (System.Windows.Window)XamlReader.Load(stream); }
}
