using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

namespace ZensaVio.App.Modules;

// Checks a picture chosen for an addon. Only JPEG, whose header shows as FF D8 FF, and PNG, whose header
// shows as 89 50 4E 47 0D 0A 1A 0A, are accepted, judged by those bytes and not by the file's name.
// A picture larger than LongSide, or one carrying an EXIF turn, is decoded and encoded again at the
// target size; a small upright one is kept as it came once it has been shown to decode.
public static class AddonPicture
{
    // Anything larger is refused before the bytes are decoded at all.
    public const long MaxBytes = 8_000_000;
    // The longest side a kept picture may have; larger ones are scaled down to it.
    public const int LongSide = 1280;
    // How many pixels a picture may have before it is refused.
    private const long MaxPixels = 60_000_000;

    /// <summary>
    /// The file's length is checked before anything is read, so an oversized file is refused
    /// without loading it into memory.
    /// </summary>
    public static Result Prepare(string file)
    {
        long size;
        try { size = new FileInfo(file).Length; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Refused("That file couldn't be opened: " + ex.Message); }
        if (size > MaxBytes)
            return Refused($"That picture is {size / 1e6:0.0} MB. Choose one under 8 MB.");
        byte[] bytes;
        try { bytes = File.ReadAllBytes(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Refused("That file couldn't be read: " + ex.Message); }
        return Prepare(bytes);
    }

    public static Result Prepare(byte[] bytes)
    {
        // Checked again for callers that pass bytes directly; a file that grew between the length
        // check and the read is caught here too.
        if (bytes.Length > MaxBytes)
            return Refused($"That picture is {bytes.Length / 1e6:0.0} MB. Choose one under 8 MB.");
        string ext = IsJpeg(bytes) ? ".jpg" : IsPng(bytes) ? ".png" : null;
        if (ext is null) return Refused("That file isn't a JPEG or PNG picture. Choose a .jpg or .png.");
        try
        {
            var opts = BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.DelayCreation;
            // DelayCreation with no caching reads only the header, so the pixel count is checked
            // before any full decode is attempted.
            var first = BitmapDecoder.Create(new MemoryStream(bytes), opts, BitmapCacheOption.None).Frames[0];
            int w = first.PixelWidth, h = first.PixelHeight;
            if (w <= 0 || h <= 0) return Refused("That picture couldn't be read. It may be damaged.");
            // The product is taken as long: two int sides near 50,000 would overflow an int
            // multiplication.
            if ((long)w * h > MaxPixels)
                return Refused($"That picture is {w:N0} by {h:N0} pixels, too big to use. Choose a smaller one.");

            // How the picture was turned, from its Orientation tag: JPEG only - a PNG has no Orientation.
            // Mirrored orientations are left as they are.
            var turn = ext == ".jpg" ? Turn(first) : Rotation.Rotate0;

            // Already within LongSide and upright: the original bytes are kept once a full decode has shown
            // they can be read. Anything else is decoded again below at the target size, already turned.
            if (Math.Max(w, h) <= LongSide && turn == Rotation.Rotate0)
            {
                // A full decode of the untouched bytes; if it throws, the catch below refuses the
                // picture instead of keeping bytes that only had a readable header.
                var save = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.IgnoreColorProfile,
                    BitmapCacheOption.OnLoad).Frames[0];
                save.Freeze();
                return new Result(bytes, ext, null, w, h);
            }

            var img = new BitmapImage();
            img.BeginInit();
            // The stream is left undisposed; with OnLoad caching the decode finishes in EndInit
            // and nothing reads it later.
            img.StreamSource = new MemoryStream(bytes);
            img.CacheOption = BitmapCacheOption.OnLoad;                            // the stream can go now
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;            // the file's colour profile is ignored
            // Decode at the target size from the start rather than scaling a full-size buffer down.
            if (w >= h) img.DecodePixelWidth = Math.Min(w, LongSide);
            else img.DecodePixelHeight = Math.Min(h, LongSide);
            // Rotation is applied while decoding, so the encoded copy is upright and no longer
            // depends on the Orientation tag.
            img.Rotation = turn;
            img.EndInit();
            img.Freeze();
            // The output keeps the input's format, so Ext still matches the bytes returned.
            BitmapEncoder encoder = ext == ".png" ? new PngBitmapEncoder()
                                                  : new JpegBitmapEncoder { QualityLevel = 88 };
            encoder.Frames.Add(BitmapFrame.Create(img));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return new Result(ms.ToArray(), ext, null, img.PixelWidth, img.PixelHeight);
        }
        // The imaging codecs report some decoding failures as COMException.
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException
            or ArgumentException or IOException or OverflowException or System.Runtime.InteropServices.COMException)
        {
            Trace.TraceWarning("hangar: a chosen picture could not be read: " + ex.GetType().Name + ": " + ex.Message);
            return Refused("That picture couldn't be read. It may be damaged, or saved in a way ZENSAVIO can't open.");
        }
    }

    /// <summary>
    /// A refused result has null Bytes and an empty Ext; callers tell it apart by a non-null
    /// Problem.
    /// </summary>
    private static Result Refused(string why) => new(null, "", why);

    public static bool IsJpeg(byte[] b) => b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF;
    public static bool IsPng(byte[] b) => b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47
        && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A;

    // No Orientation tag at all - a PNG has none - is simply no turn: Rotate0, as if it had been right.
    private static Rotation Turn(BitmapFrame frame)
    {
        try
        {
            // Tag 274 is the EXIF Orientation; values other than 3, 6 and 8, including the
            // mirrored ones, fall through to Rotate0.
            if (frame.Metadata is BitmapMetadata rd
                && rd.GetQuery("/app1/ifd/{ushort=274}") is ushort o)
                switch (o)
                {
                    case 3: return Rotation.Rotate180;
                    case 6: return Rotation.Rotate90;
                    case 8: return Rotation.Rotate270;
                }
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException
            or ArgumentException or System.Runtime.InteropServices.COMException) { }
        return Rotation.Rotate0;
    }

    // Bytes and Ext for a usable picture; Problem, the message for the pilot, when it was refused.
    public sealed record Result(byte[] Bytes, string Ext, string Problem,
                                int Width = 0, int Height = 0);
}
