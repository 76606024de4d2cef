using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>Turns a picture file into a bitmap; each decoder says which extensions it reads.</summary>
internal interface IImageDecoder
{
    string Name { get; }
    bool Handles(string extension);
    BitmapSource Decode(string path);
}
