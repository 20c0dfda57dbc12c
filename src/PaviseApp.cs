/*
 * Combines small window-painting controls and color helpers, memory and CPU pacing policies, a
 * cleanup runner that collects errors, and a WMI client for three boot-configuration clock
 * elements on the current OS loader entry. For the clock elements, Read resolves the loader
 * through OpenCurrent, enumerates its elements and keeps the allowed ones in a
 * ClockRepairSnapshot. Set and Delete both go through Write, which resolves the loader again and
 * refuses to act if its id no longer matches the snapshot's EntryId. CaptureProcessingPacer
 * expects Continue to be called repeatedly during work, and it pauses once a time slice has been
 * used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Windows.Forms;
namespace PaviseApp {
  /// <summary>
  /// Draws a minimize dash, or a close cross when isClose is true, over a round bubble that fades
  /// in with the inherited hover value.
  /// </summary>
  internal class CaptionButton : FxControl {
    readonly bool close;
    public CaptionButton(bool isClose) {
      close = isClose;
      TabStop = false;
      SetStyle(ControlStyles.SupportsTransparentBackColor, true);
      BackColor = Color.Transparent;
    }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      float h = hover.Value; int cx = Width / 2, cy = Height / 2;
      // The bubble is skipped while hover is near zero, so an idle button shows only its mark.
      if (h > 0.01f) {
        int d = Dpi.S(15);
        // The close bubble reaches alpha 210 at full hover, while the other bubble stays faint at
        // 22.
        Color bub = close ? Col.Alpha(Theme.Danger, (int)(210 * h)) : Col.Alpha(Theme.Fg, (int)(22 * h));
        using (SolidBrush bb = new SolidBrush(bub)) g.FillEllipse(bb, cx - d, cy - d, d * 2, d * 2);
      }
      Color mark = close ? Col.Lerp(Theme.Dim, Color.White, h) : Col.Lerp(Theme.Dim, Theme.Fg, h);
      int m = Dpi.S(5);
      using (Pen pen = new Pen(mark, Dpi.S(1) + 0.2f)) {
        if (close) { g.DrawLine(pen, cx - m, cy - m, cx + m, cy + m); g.DrawLine(pen, cx + m, cy - m, cx - m, cy + m); }
        else g.DrawLine(pen, cx - m, cy, cx + m, cy);
      }
    }
  }
  /// <summary>
  /// Reports whether there is enough memory to warm a cache, and how many bytes it may use.
  /// </summary>
  internal sealed class CacheWarmEnvironment {
    internal bool Ac; internal ulong Total, Available;
    /// <summary>
    /// Ready needs AC set, a known total, at least 4 GiB available, and at least a quarter of the
    /// total available.
    /// </summary>
    internal bool Ready { get { return Ac && Total != 0 && Available >= 4294967296 && Available >= Total / 4; } }
    /// <summary>
    /// Example: Total 16 GiB and Available 8 GiB give min(2 GiB, min(1 GiB, (8−4)/2 = 2 GiB)) = 1
    /// GiB. The result is 0 whenever Ready is false.
    /// </summary>
    internal long Budget { get { return Ready ? (long)Math.Min(2147483648, Math.Min(Total / 16, (Available - 4294967296) / 2)) : 0; } }
  }
  /// <summary>
  /// Pauses once at least SliceCpuMs of CPU time has passed since the last pause. The clocks are
  /// injected, so callers choose the time source and the pause action.
  /// </summary>
  internal sealed class CaptureProcessingPacer {
    internal const double SliceCpuMs = 8.0;
    readonly Func<double> cpuClock, wallClock;
    readonly Action pause;
    double lastCpu, lastWall;
    internal CaptureProcessingPacer(Func<double> cpuClock, Func<double> wallClock, Action pause) {
      this.cpuClock = cpuClock; this.wallClock = wallClock; this.pause = pause;
      lastCpu = cpuClock(); lastWall = wallClock();
    }
    /// <summary>
    /// The baseline moves only after a pause, so short deltas add up across calls. From lastCpu
    /// 100, a reading of 105 returns, and a later reading of 109 gives 9 and pauses.
    /// </summary>
    internal void Continue() {
      double currentCpu = cpuClock(), currentWall = wallClock();
      // Falls back to wall time when a CPU reading is NaN, infinite, negative or moved backwards.
      // If both clocks are unusable, delta equals the slice and every call pauses.
      double delta = Known(currentCpu) && Known(lastCpu) && currentCpu >= lastCpu ? currentCpu - lastCpu
        : (Known(currentWall) && Known(lastWall) && currentWall >= lastWall ? currentWall - lastWall : SliceCpuMs);
      if (delta < SliceCpuMs) return;
      // The clocks are read again after pause, so time spent pausing does not count toward the
      // next slice.
      pause(); lastCpu = cpuClock(); lastWall = wallClock();
    }
    static bool Known(double value) { return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0; }
  }
  /// <summary>
  /// Runs every obligation even when earlier ones throw, and reports all failures together.
  /// </summary>
  internal static class CleanupSequence {
    internal static void Complete(Exception originalFailure, params Action[] obligations) {
      if (obligations == null) throw new ArgumentNullException("obligations");
      List<Exception> failures = new List<Exception>();
      foreach (Action obligation in obligations) {
        // A null entry counts as a failure and does not stop the obligations after it.
        try { if (obligation == null) throw new ArgumentException("Missing cleanup obligation"); obligation(); }
        catch (Exception e) { failures.Add(e); }
      }
      // When all cleanup succeeds this returns normally, even if originalFailure is set. The
      // caller must rethrow that failure itself.
      if (failures.Count == 0) return;
      // The original failure goes first, so it leads the aggregate's inner exceptions.
      if (originalFailure != null) failures.Insert(0, originalFailure);
      throw new AggregateException("One or more cleanup obligations remain unconfirmed", failures);
    }
  }
  /// <summary>
  /// EntryId holds the loader GUID in braced form, and Values maps each element type found to its
  /// value. Types missing from the loader are absent from Values.
  /// </summary>
  internal sealed class ClockRepairSnapshot {
    internal string EntryId;
    internal readonly Dictionary<uint, ulong> Values = new Dictionary<uint, ulong>();
    internal string BootIdentity;
  }
  internal sealed class ClockRepairNative : IClockRepairNative {
    internal const uint UsePlatformClock = 0x260000A2;
    internal const uint UsePlatformTick = 0x260000A4;
    internal const uint TscSyncPolicy = 0x250000A6;
    /// <summary>
    /// Only these three element types can be read or written.
    /// </summary>
    internal static readonly uint[] Types = { UsePlatformClock, UsePlatformTick, TscSyncPolicy };
    const string CurrentAlias = "{fa926493-6f1c-4193-a414-58f0b2456d1e}";
    internal static bool Allowed(uint type) { return type == UsePlatformClock || type == UsePlatformTick || type == TscSyncPolicy; }
    /// <summary>
    /// TscSyncPolicy accepts 0 to 2. The other two are Booleans stored as 0 or 1.
    /// </summary>
    internal static bool ValidNumber(uint type, ulong value) { return Allowed(type) && value <= (type == TscSyncPolicy ? 2UL : 1UL); }
    internal static bool Forced(uint type, ulong value) { return ValidNumber(type, value) && value != 0; }
    /// <summary>
    /// Connects to the local root\WMI namespace with privileges enabled and a 10-second timeout.
    /// </summary>
    static ManagementScope Scope() {
      ConnectionOptions options = new ConnectionOptions { EnablePrivileges = true, Impersonation = ImpersonationLevel.Impersonate, Timeout = TimeSpan.FromSeconds(10) };
      ManagementScope scope = new ManagementScope(@"\\.\root\WMI", options);
      scope.Connect(); return scope;
    }
    /// <summary>
    /// Throws unless ReturnValue is the bool true. On success the caller owns and must dispose the
    /// returned output, and on failure it is disposed here.
    /// </summary>
    static ManagementBaseObject Call(ManagementObject target, string method, Action<ManagementBaseObject> fill) {
      using (ManagementBaseObject input = target.GetMethodParameters(method)) {
        if (fill != null) fill(input);
        ManagementBaseObject output = target.InvokeMethod(method, input, new InvokeMethodOptions { Timeout = TimeSpan.FromSeconds(10) });
        if (output == null || !(output["ReturnValue"] is bool) || !(bool)output["ReturnValue"]) { if (output != null) output.Dispose(); throw new InvalidOperationException("BCD WMI " + method + " did not succeed"); }
        return output;
      }
    }
    /// <summary>
    /// Opens the system store, then asks it for CurrentAlias and turns the object it returns into a
    /// path built from its concrete id. The caller owns the returned object.
    /// </summary>
    static ManagementObject OpenCurrent(ManagementScope scope, out string actualId) {
      using (ManagementClass storeClass = new ManagementClass(scope, new ManagementPath("BcdStore"), null)) {
        using (ManagementBaseObject input = storeClass.GetMethodParameters("OpenStore")) {
          // An empty File argument selects the system store, not a store file.
          input["File"] = String.Empty;
          using (ManagementBaseObject output = storeClass.InvokeMethod("OpenStore", input, new InvokeMethodOptions { Timeout = TimeSpan.FromSeconds(10) })) {
            if (output == null || !(output["ReturnValue"] is bool) || !(bool)output["ReturnValue"]) throw new InvalidOperationException("BCD system store could not be opened");
          }
        }
      }
      using (ManagementObject store = new ManagementObject(scope, new ManagementPath("BcdStore.FilePath=\"\""), null)) {
        using (ManagementBaseObject output = Call(store, "OpenObject", delegate(ManagementBaseObject value) { value["Id"] = (object)CurrentAlias; })) {
          ManagementBaseObject o = output["Object"] as ManagementBaseObject;
          if (o == null) throw new InvalidOperationException("BCD current loader was not returned");
          using (o) {
            string idText = Convert.ToString(o["Id"], System.Globalization.CultureInfo.InvariantCulture);
            Guid id;
            // The id must be a real GUID other than the alias itself, the object must have the
            // expected loader type, and it must belong to the system store.
            if (!Guid.TryParse(idText, out id) || id == Guid.Empty || id == new Guid(CurrentAlias) || Convert.ToUInt32(o["Type"], System.Globalization.CultureInfo.InvariantCulture) != 0x10200003 || !String.IsNullOrEmpty(Convert.ToString(o["StoreFilePath"], System.Globalization.CultureInfo.InvariantCulture))) throw new InvalidOperationException("BCD current OS loader identity could not be resolved");
            actualId = id.ToString("B");
            return new ManagementObject(scope, new ManagementPath("BcdObject.Id=\"" + actualId + "\",StoreFilePath=\"\""), null);
          }
        }
      }
    }
    /// <summary>
    /// Any failure returns false with an error text naming the exception type, and value stays
    /// null.
    /// </summary>
    public bool Read(out ClockRepairSnapshot value, out string error) {
      value = null; error = "";
      try {
        ManagementScope scope = Scope(); string id;
        using (ManagementObject current = OpenCurrent(scope, out id))
        using (ManagementBaseObject output = Call(current, "EnumerateElements", null)) {
          ManagementBaseObject[] elements = output["Elements"] as ManagementBaseObject[];
          if (elements == null) throw new InvalidOperationException("BCD explicit element enumeration was not returned");
          ClockRepairSnapshot snapshot = new ClockRepairSnapshot { EntryId = id, BootIdentity = BootSessionIdentity.Read() };
          foreach (ManagementBaseObject element in elements) {
            using (element) {
              uint type = Convert.ToUInt32(element["Type"], System.Globalization.CultureInfo.InvariantCulture);
              // Elements of other types are skipped, though each is still disposed by the using.
              if (!Allowed(type)) continue;
              ulong actual;
              // The integer element is read from Integer, and the Boolean ones from Boolean mapped
              // to 1 or 0.
              if (type == TscSyncPolicy) {
                object integer = element["Integer"]; if (integer == null) throw new InvalidOperationException("BCD integer has no value");
                actual = Convert.ToUInt64(integer, System.Globalization.CultureInfo.InvariantCulture);
              } else {
                object enabled = element["Boolean"]; if (!(enabled is bool)) throw new InvalidOperationException("BCD Boolean has an unexpected type");
                actual = (bool)enabled ? 1UL : 0UL;
              }
              // An out-of-range value or a second element of the same type rejects the whole read,
              // not just that element.
              if (!ValidNumber(type, actual) || snapshot.Values.ContainsKey(type)) throw new InvalidOperationException("BCD clock value is unsupported or duplicated");
              snapshot.Values.Add(type, actual);
            }
          }
          value = snapshot; return true;
        }
      } catch (Exception e) { error = "BCD WMI: " + e.GetType().Name + " (" + e.Message + ")"; return false; }
    }
    /// <summary>
    /// When remove is true the number is ignored, so only the entry id and the type are checked.
    /// </summary>
    bool Write(string entryId, uint type, ulong number, bool remove, out string error) {
      error = "";
      try {
        Guid wanted; ManagementScope scope;
        // Checks are made before any WMI connection, so rejected arguments never reach the store.
        if (!Guid.TryParse(entryId, out wanted) || wanted == Guid.Empty || !Allowed(type) || (!remove && !ValidNumber(type, number))) throw new InvalidOperationException("Unapproved BCD target");
        scope = Scope(); string current;
        using (ManagementObject loader = OpenCurrent(scope, out current)) {
          // Comparing the fresh loader id with the id read before keeps the change from going to a
          // different entry than the one the snapshot came from.
          if (new Guid(current) != wanted) throw new InvalidOperationException("The current OS loader changed");
          string method = remove ? "DeleteElement" : (type == TscSyncPolicy ? "SetIntegerElement" : "SetBooleanElement");
          // The empty using block only disposes the output. Call has already thrown if the method
          // failed.
          using (Call(loader, method, delegate(ManagementBaseObject input) { input["Type"] = type;
            if (!remove) input[type == TscSyncPolicy ? "Integer" : "Boolean"] = type == TscSyncPolicy ? number : (object)(number != 0); })) {}
        }
        return true;
      } catch (Exception e) { error = "BCD WMI: " + e.GetType().Name + " (" + e.Message + ")"; return false; }
    }
    public bool Delete(string entryId, uint type, out string error) { return Write(entryId, type, 0, true, out error); }
    public bool Set(string entryId, uint type, ulong value, out string error) { return Write(entryId, type, value, false, out error); }
  }
  internal static class Col {
    /// <summary>
    /// t is clamped to 0..1 and each channel is truncated. Example: black to white at 0.5 gives 127
    /// per channel.
    /// </summary>
    public static Color Lerp(Color a, Color b, float t) {
      if (t < 0) t = 0; if (t > 1) t = 1;
      return Color.FromArgb((int)(a.A + (b.A - a.A) * t), (int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
    }
    /// <summary>
    /// The alpha value is clamped to 0..255, and RGB is kept.
    /// </summary>
    public static Color Alpha(Color c, int a) { return Color.FromArgb(a < 0 ? 0 : (a > 255 ? 255 : a), c.R, c.G, c.B); }
    public static string ToHex(Color c) { return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
    /// <summary>
    /// Accepts exactly six hex digits. Example: "FF8000" gives (255, 128, 0) with full alpha. ToHex
    /// leaves out alpha, so a round trip loses it.
    /// </summary>
    public static bool TryHex(string s, out Color c) { c = Color.Empty; if (String.IsNullOrEmpty(s) || s.Length != 6) return false; int v; if (!Int32.TryParse(s, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out v)) return false; c = Color.FromArgb((v >> 16) & 255, (v >> 8) & 255, v & 255); return true; }
  }
  /// <summary>
  /// A clickable color tile with clipped corners. Click calls Picked, and the Selected and
  /// IsDefault flags add an outline or a center ring.
  /// </summary>
  internal sealed class ColorSwatch : Control {
    public Color Swatch;
    public bool Selected;
    public bool IsDefault;
    public Action Picked;
    public ColorSwatch(Color c) {
      Swatch = c;
      SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
      BackColor = Color.Transparent; Cursor = Cursors.Hand;
    }
    protected override void OnClick(EventArgs e) { base.OnClick(e); if (Picked != null) Picked(); }
    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
      // The tile is inset by m so the Selected outline, drawn at the full bounds, stays outside
      // it.
      int m = Theme.S(2), cut = Theme.S(6);
      Rectangle r = new Rectangle(m, m, Width - m * 2 - 1, Height - m * 2 - 1);
      using (System.Drawing.Drawing2D.GraphicsPath gp = Theme.TechPath(r, cut)) {
        using (SolidBrush br = new SolidBrush(Swatch)) g.FillPath(br, gp);
        using (Pen pen = new Pen(Col.Alpha(Color.Black, 60))) g.DrawPath(pen, gp);
      }
      if (IsDefault) {
        int d = Theme.S(7);
        Rectangle ring = new Rectangle(r.X + (r.Width - d) / 2, r.Y + (r.Height - d) / 2, d, d);
        // The ring color comes from weighted luminance. Yellow (255,255,0) scores about 226, above
        // 150, so it gets a dark ring, while navy gets a white one.
        double lum = 0.299 * Swatch.R + 0.587 * Swatch.G + 0.114 * Swatch.B;
        using (Pen cp = new Pen(lum > 150 ? Color.FromArgb(40, 40, 40) : Color.White, Math.Max(1f, (float)Theme.S(1)))) g.DrawEllipse(cp, ring);
      }
      if (Selected) {
        Rectangle outline = new Rectangle(0, 0, Width - 1, Height - 1);
        // The outline's corner cut is larger than the tile's so the two keep an even gap at the
        // clipped corners.
        using (System.Drawing.Drawing2D.GraphicsPath gp = Theme.TechPath(outline, cut + Theme.S(2))) {
          using (Pen pen = new Pen(Theme.Accent, Math.Max(1.5f, (float)Theme.S(2)))) g.DrawPath(pen, gp);
        }
      }
    }
  }
  /// <summary>
  /// Every hook defaults to doing nothing, returning false or returning null, so a module overrides
  /// only the hooks it uses.
  /// </summary>
  internal abstract class GameExtensionModule {
    public virtual bool TryHandleArgs(string[] args) { return false; }
    public virtual void Start() { }
    public virtual bool NeedsProcessIdentity(string name) { return false; }
    public virtual void NotifyProcessChanges(ProcessChangeBatch batch) { }
    public virtual void NotifySession(GameProfile profile, int rendererPid, long rendererCreation, bool active) { }
    public virtual bool AppliesTo(GameProfile profile) { return false; }
    public virtual GameCardExtension CreateCard(GameProfile profile) { return null; }
    public virtual void Shutdown(int waitMs) { }
  }
}
