using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// The optional backdrop image behind the main window ("backdrop.img" in the data folder) and its
/// strength ("BackdropDim": 0 off, 1 light, 2 medium, 3 heavy). Cards marked "backdrop-card" or
/// RoundPanel.UseBackdrop, and everything inside them, show the slice of the image under them
/// through a translucent coat of their own surface colour.
/// </summary>
internal static class Backdrop {
    internal const string StrengthKey = "BackdropDim", FileName = "backdrop.img";
    static Image image;
    static int strength;
    static Bitmap scaled;

    internal static string FilePath { get { return Path.Combine(Paths.Data, FileName); } }
    internal static bool HasImage { get { return image != null; } }
    internal static int Strength { get { return strength; } }
    internal static bool Active { get { return image != null && strength > 0; } }

    /// <summary>Reads the stored strength and image; a missing or unreadable image leaves none.</summary>
    internal static void Load() {
        int value;
        strength = Int32.TryParse(Settings.LoadStr(StrengthKey, "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? Math.Max(0, Math.Min(3, value)) : 0;
        Replace(File.Exists(FilePath) ? Read(FilePath) : null);
    }

    /// <summary>Copies a picked image into the data folder and shows it.</summary>
    internal static bool SetImage(string source) {
        Image next = Read(source);
        if (next == null) return false;
        try { File.Copy(source, FilePath, true); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { next.Dispose(); return false; }
        Replace(next);
        return true;
    }

    internal static bool Clear() {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        Replace(null);
        return true;
    }

    internal static bool SetStrength(int value) {
        strength = Math.Max(0, Math.Min(3, value));
        return Settings.SaveStr(StrengthKey, strength.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>The image is copied out of the file so the file stays unlocked.</summary>
    static Image Read(string path) {
        try {
            using (var stream = new MemoryStream(File.ReadAllBytes(path)))
            using (Image decoded = Image.FromStream(stream)) return new Bitmap(decoded);
        } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException || e is OutOfMemoryException) {
            return null;
        }
    }

    static void Replace(Image next) {
        Image old = image;
        image = next;
        if (scaled != null) { scaled.Dispose(); scaled = null; }
        if (old != null) old.Dispose();
    }

    /// <summary>True when the backdrop shows under this control: the nearest marked ancestor decides.</summary>
    internal static bool AppliesTo(Control control) {
        if (!Active) return false;
        for (Control c = control; c != null; c = c.Parent) {
            if (Equals(c.Tag, "backdrop-card")) return true;
            RoundPanel panel = c as RoundPanel;
            if (panel != null) return panel.UseBackdrop;
            if (c is PanelForm) return true;
        }
        return false;
    }

    /// <summary>The image, scaled to cover the form, under the control, then the strength's wash of Theme.Bg.</summary>
    internal static void Paint(Graphics g, Control control, Rectangle clip) {
        Form form = control.FindForm();
        Size client = form == null ? control.ClientSize : form.ClientSize;
        if (image == null || client.Width < 1 || client.Height < 1) {
            using (var ground = new SolidBrush(Theme.Bg)) g.FillRectangle(ground, clip);
            return;
        }
        if (scaled == null || scaled.Size != client) {
            if (scaled != null) scaled.Dispose();
            scaled = new Bitmap(client.Width, client.Height);
            using (Graphics sg = Graphics.FromImage(scaled)) {
                sg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                float k = Math.Max(client.Width / (float)image.Width, client.Height / (float)image.Height);
                float w = image.Width * k, h = image.Height * k;
                sg.DrawImage(image, (client.Width - w) / 2f, (client.Height - h) / 2f, w, h);
            }
        }
        Point origin = Point.Empty;
        for (Control c = control; c != null && !(c is Form); c = c.Parent) origin.Offset(c.Left, c.Top);
        g.DrawImage(scaled, clip, new Rectangle(clip.X + origin.X, clip.Y + origin.Y, clip.Width, clip.Height), GraphicsUnit.Pixel);
        using (var wash = new SolidBrush(Col.Alpha(Theme.Bg, strength == 1 ? 200 : strength == 2 ? 150 : 100))) g.FillRectangle(wash, clip);
    }

    /// <summary>The image slice with the card coat over it.</summary>
    internal static void PaintOnCard(Graphics g, Control control, Rectangle clip) {
        Paint(g, control, clip);
        using (var coat = new SolidBrush(CardFill(control, Theme.Card))) g.FillRectangle(coat, clip);
    }

    /// <summary>A card surface made translucent by the strength when the backdrop applies.</summary>
    internal static Color CardFill(Control control, Color fill) {
        if (!AppliesTo(control)) return fill;
        return Col.Alpha(fill, strength == 1 ? 225 : strength == 2 ? 195 : 160);
    }

    /// <summary>The lighter coat of navigation surfaces.</summary>
    internal static Color NavFill(Control control, Color fill) {
        if (!AppliesTo(control)) return fill;
        return Col.Alpha(fill, strength == 1 ? 200 : strength == 2 ? 160 : 120);
    }
}
}
