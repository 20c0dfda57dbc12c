/*
 * Builds the security-software compatibility warning and the icon that shows it. NeedsWarning
 * decides from a SecurityProductSnapshot whether to warn. Title, Summary and Details compose
 * Chinese, English or Japanese text through T. SecurityCompatibilityWarningIcon draws an amber
 * warning triangle whose geometry is parsed once from its embedded SVG. Callers hand Title and
 * Summary to SetDescription so the tooltip and accessible text agree. Mouse clicks, activation
 * keys and the accessible default action all end in Click, whose handler lies outside this code.
 * HiddenSettingKey names a setting key used elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace PaviseApp {
    internal static class SecurityCompatibilityPresentation {
        internal const string HiddenSettingKey = "SecurityCompatibilityWarningHidden";

        /// <summary>
        /// English when Lang.Cur equals 1, Japanese for LangId.Ja, and Chinese for any other value.
        /// </summary>
        internal static string T(string zh, string en, string ja) {
            return Lang.Cur == 1 ? en : (Lang.Cur == LangId.Ja ? ja : zh);
        }

        /// <summary>
        /// A null snapshot, an incomplete scan, an unknown state, a null entry or any product not
        /// Inactive all warn. Only a completed, fully known scan whose products are all Inactive,
        /// or that lists none, returns false.
        /// </summary>
        internal static bool NeedsWarning(SecurityProductSnapshot snapshot) {
            if (snapshot == null || !snapshot.ScanCompleted || snapshot.HasUnknownState) return true;
            foreach (SecurityProductInfo product in snapshot.Products)
                if (product == null || product.State != SecurityProductState.Inactive) return true;
            return false;
        }

        /// <summary>
        /// Unlike NeedsWarning, this skips null entries. An Active or unknown-state product counts,
        /// and that choice picks the "may be limited" title over "status unknown".
        /// </summary>
        private static bool HasPotentiallyActiveProduct(SecurityProductSnapshot snapshot) {
            if (snapshot != null) foreach (SecurityProductInfo product in snapshot.Products)
                if (product != null && product.State != SecurityProductState.Inactive) return true;
            return false;
        }

        internal static string Title(SecurityProductSnapshot snapshot) {
            return HasPotentiallyActiveProduct(snapshot)
                ? T("性能可能受限", "Performance may be limited", "パフォーマンスに影響する可能性")
                : T("安全软件状态未知", "Security software status unknown", "セキュリティソフトの状態が不明");
        }

        internal static string Summary(SecurityProductSnapshot snapshot) {
            var names = new List<string>();
            // Every product that is not Inactive is counted, but only the first three are named.
            // Example: five such products show three names plus " and others".
            int active = 0; if (snapshot != null) foreach (SecurityProductInfo product in snapshot.Products) {
                if (product == null || product.State == SecurityProductState.Inactive) continue;
                ++active; if (names.Count < 3) names.Add(Name(product));
            }
            string joined = names.Count == 0 ? "" : string.Join(" / ", names.ToArray());
            if (active > names.Count) joined += T(" 等", " and others", " など");
            return Title(snapshot) + (joined.Length == 0 ? "" : " · " + joined) + "\n"
                + T("点击查看处理说明。仅启动时检查，局内不检测。", "Click for guidance. Checked only at startup, never during matches.", "クリックして対処方法を確認。起動時のみ確認し、対戦中は検出しません。");
        }

        private static string Name(SecurityProductInfo product) {
            // Line breaks and tabs become spaces so the name stays on one tooltip line. Names over
            // 100 characters are cut to 100 plus an ellipsis.
            string name = (product.Name ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            if (name.Length == 0) return T("未命名安全产品", "Unnamed security product", "名称不明のセキュリティ製品");
            return name.Length <= 100 ? name : name.Substring(0, 100) + "…";
        }

        private static string State(SecurityProductState state) {
            if (state == SecurityProductState.Active) return T("已启用", "Active", "有効");
            if (state == SecurityProductState.Inactive) return T("已停用", "Inactive", "無効");
            // Any state other than Active or Inactive is labelled unknown.
            return T("状态未知", "Unknown", "不明");
        }

        internal static string Details(SecurityProductSnapshot snapshot) {
            var builder = new StringBuilder();
            List<string> items = new List<string>();
            // A null snapshot becomes an empty array, so the loop and the Length test below still
            // work.
            SecurityProductInfo[] products = snapshot == null ? new SecurityProductInfo[0] : snapshot.Products;
            foreach (SecurityProductInfo product in products) if (product != null)
                items.Add(Name(product) + (product.State == SecurityProductState.Active ? "" : " (" + State(product.State) + ")"));
            if (items.Count != 0) builder.AppendLine(T("检测到：", "Detected: ", "検出：") + string.Join(T("、", ", ", "、"), items.ToArray()));
            // The incomplete-scan notice takes precedence. The "none identified" line appears only
            // for a completed, fully known scan with an empty list.
            if (snapshot == null || !snapshot.ScanCompleted || snapshot.HasUnknownState) builder.AppendLine(
                T("状态未能完整确认，不视为未安装。", "Some states could not be confirmed; this does not mean no antivirus is installed.", "状態を完全に確認できませんでした。未導入という意味ではありません。"));
            else if (products.Length == 0) builder.AppendLine(
                T("本次未识别到杀毒软件。", "No antivirus was identified in this check.", "今回はウイルス対策ソフトを検出しませんでした。"));
            builder.AppendLine(); builder.AppendLine(
                T("安全软件可能影响 Pavise 的优化效果。", "Security software may affect Pavise's optimizations.", "セキュリティソフトがPaviseの最適化に影響する可能性があります。"));
            builder.AppendLine(T("将 Pavise 加入安全软件白名单；仍有异常时，查看行为防护和拦截记录。",
                "Add Pavise to its allowlist. If issues persist, check behavior-protection rules and blocking logs.",
                "Paviseを許可リストに追加してください。問題が続く場合は動作保護の設定とブロック記録を確認します。"));
            builder.AppendLine(); builder.Append(T("加白不保证所有操作放行。", "Allowlisting may not permit every operation.", "許可リストへの追加は全操作の許可を保証しません。"));
            return builder.ToString();
        }
    }

    internal sealed class SecurityCompatibilityWarningIcon : Control {
        /// <summary>
        /// The SVG is the only source of the icon geometry. The static constructor reads its
        /// children by index as polygon, line and rect, and expects points as space-separated "x,y"
        /// pairs.
        /// </summary>
        internal const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\">"
            + "<polygon points=\"11,2 13,2 23,20 22,22 2,22 1,20\" fill=\"none\" stroke=\"#E7B735\" stroke-width=\"1.35\" stroke-linejoin=\"miter\"/>"
            + "<line x1=\"12\" y1=\"8\" x2=\"12\" y2=\"14.5\" stroke=\"#E7B735\" stroke-width=\"1.8\" stroke-linecap=\"butt\"/>"
            + "<rect x=\"11.1\" y=\"17.5\" width=\"1.8\" height=\"1.8\" fill=\"#E7B735\"/></svg>";
        /// <summary>
        /// These fields hold coordinates in the 24-unit viewBox, and OnPaint scales them to the
        /// control.
        /// </summary>
        private static readonly PointF[] triangle; private static readonly PointF lineStart, lineEnd;
        private static readonly RectangleF dot; private static readonly float outlineWidth, lineWidth;
        private static readonly Color outline;
        static SecurityCompatibilityWarningIcon() {
            // With XmlResolver set to null, loading resolves no external resources.
            var document = new XmlDocument(); document.XmlResolver = null; document.LoadXml(Svg);
            var polygon = (XmlElement)document.DocumentElement.ChildNodes[0];
            var line = (XmlElement)document.DocumentElement.ChildNodes[1];
            var rect = (XmlElement)document.DocumentElement.ChildNodes[2];
            // Example: "11,2 13,2 23,20 22,22 2,22 1,20" splits into six points.
            string[] pairs = polygon.GetAttribute("points").Split(' ');
            triangle = new PointF[pairs.Length];
            for (int i = 0; i < pairs.Length; ++i) {
                string[] xy = pairs[i].Split(','); triangle[i] = new PointF(
                    float.Parse(xy[0], CultureInfo.InvariantCulture), float.Parse(xy[1], CultureInfo.InvariantCulture));
            }
            // This parsed stroke colour is used only outside light mode.
            outline = ColorTranslator.FromHtml(polygon.GetAttribute("stroke"));
            outlineWidth = Number(polygon, "stroke-width"); lineWidth = Number(line, "stroke-width");
            lineStart = new PointF(Number(line, "x1"), Number(line, "y1")); lineEnd = new PointF(Number(line, "x2"), Number(line, "y2"));
            dot = new RectangleF(Number(rect, "x"), Number(rect, "y"), Number(rect, "width"), Number(rect, "height"));
        }

        internal SecurityCompatibilityWarningIcon() {
            Name = "overviewSecurityWarning";
            // Selectable together with TabStop gives the icon keyboard focus, and the transparent
            // BackColor depends on SupportsTransparentBackColor.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; Cursor = Cursors.Hand; TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
            // The tooltip is owned by this control and disposed in Dispose.
            tip = new ToolTip { InitialDelay = 350, ReshowDelay = 150, AutoPopDelay = 10000, ShowAlways = true };
        }
        private readonly ToolTip tip; private bool hovered;

        /// <summary>
        /// Sets the accessible name, accessible description and tooltip in one call so they stay
        /// consistent.
        /// </summary>
        internal void SetDescription(string title, string summary) {
            AccessibleName = title; AccessibleDescription = summary; tip.SetToolTip(this, summary);
        }
        private static float Number(XmlElement element, string key) {
            return float.Parse(element.GetAttribute(key), CultureInfo.InvariantCulture);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); GraphicsState state = e.Graphics.Save();
            try {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The icon fits the smaller side less a themed margin, capped at the themed full
                // size, and never drops below 1 so the scale stays positive.
                float extent = Math.Max(1, Math.Min(Theme.S(24), Math.Min(Width, Height) - Theme.S(8)));
                // The transform first centres the extent-sized square, then scales 24 viewBox
                // units to it, so all drawing below uses SVG coordinates.
                e.Graphics.TranslateTransform((Width - extent) / 2f, (Height - extent) / 2f);
                e.Graphics.ScaleTransform(extent / 24f, extent / 24f);
                // Light mode swaps in a darker fixed amber for contrast.
                Color stroke = Theme.LightMode ? Color.FromArgb(169, 119, 8) : outline;
                using (var outlinePen = new Pen(stroke, outlineWidth)) {
                    outlinePen.LineJoin = LineJoin.Miter; e.Graphics.DrawPolygon(outlinePen, triangle);
                }
                using (var linePen = new Pen(stroke, lineWidth)) {
                    linePen.StartCap = linePen.EndCap = LineCap.Flat;
                    e.Graphics.DrawLine(linePen, lineStart, lineEnd);
                }
                using (var brush = new SolidBrush(stroke)) e.Graphics.FillRectangle(brush, dot);
            } finally { e.Graphics.Restore(state); }
            // Hovering shows the same cue as keyboard focus.
            if (hovered || DsFocus.Wants(Focused, ShowFocusCues, Enabled))
                DsFocus.Draw(e.Graphics, DsFocus.Inset(ClientRectangle, 2), Theme.Warning, Theme.Bg);
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        /// <summary>
        /// Activation keys are claimed as input keys so that OnKeyDown receives them.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return DsKeys.IsActivationInput(keyData) || base.IsInputKey(keyData); }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            // Plain activation keys raise Click only when DsInteraction.CanActivate allows it, and
            // the key press is then marked handled.
            if (!DsKeys.IsPlainActivation(e) || !DsInteraction.CanActivate(this)) return;
            e.Handled = e.SuppressKeyPress = true; OnClick(EventArgs.Empty);
        }
        protected override AccessibleObject CreateAccessibilityInstance() { return new WarningAccessibleObject(this); }
        protected override void Dispose(bool disposing) { if (disposing) tip.Dispose(); base.Dispose(disposing); }

        private sealed class WarningAccessibleObject : ControlAccessibleObject {
            private readonly SecurityCompatibilityWarningIcon icon;
            internal WarningAccessibleObject(SecurityCompatibilityWarningIcon owner) : base(owner) { icon = owner; }
            /// <summary>
            /// The accessible default action is labelled in the current language and mirrors a
            /// click.
            /// </summary>
            public override string DefaultAction {
                get { return SecurityCompatibilityPresentation.T("查看处理方法", "View guidance", "対処方法を表示"); }
            }
            public override void DoDefaultAction() {
                // It is gated by the same CanActivate check as keyboard activation.
                if (DsInteraction.CanActivate(icon)) icon.OnClick(EventArgs.Empty);
            }
        }
    }
}
