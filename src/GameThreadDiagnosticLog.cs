/*
 * Collects repeated diagnostic messages per category and key, then emits at most one summary line
 * per category per 30-second window. Record keeps only the latest text for each key plus call
 * counts. Flush walks every category, formats the non-empty ones, clears them and sets when each
 * may publish again. A null emit delegate turns both methods into no-ops, and each swallows its
 * own exceptions so logging never disturbs the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PaviseApp {
	internal sealed class GameThreadDiagnosticLog {
		private readonly Action<string> emit;
		private readonly Dictionary<string, Category> categories = new Dictionary<string, Category>(StringComparer.Ordinal);

		internal GameThreadDiagnosticLog(Action<string> emit) {
			this.emit = emit;
		}

		internal void Record(string category, string key, string text, long now) {
			try {
				if (emit == null || string.IsNullOrEmpty(category) || string.IsNullOrEmpty(key)) return;
				Category bucket; if (!categories.TryGetValue(category, out bucket)) categories.Add(category, bucket = new Category());
				Field field; if (!bucket.Fields.TryGetValue(key, out field)) bucket.Fields.Add(key, field = new Field());
				// Counts stop at long.MaxValue instead of wrapping negative.
				field.Text = text ?? ""; if (field.Count < long.MaxValue) field.Count++;
				if (bucket.Count < long.MaxValue) bucket.Count++;
				bucket.LastRecord = now;
			} catch { }
		}

		internal void Flush(long now, bool final = false) {
			if (emit == null) return;
			try {
				// Iterating a copy keeps the loop valid even if categories changes while emit
				// runs.
				foreach (var entry in new List<KeyValuePair<string, Category>>(categories)) {
					var bucket = entry.Value;
					if (bucket.Count == 0) continue;
					// A category's first summary goes out on the next flush; later ones wait until
					// Next unless final is set.
					if (!final && bucket.Published && now < bucket.Next) continue;
					var text = new StringBuilder();
					text.Append("诊断区间汇总：类别=").Append(entry.Key)
						.Append("；涉及字段=").Append(bucket.Fields.Count)
						.Append("；记录次数=").Append(bucket.Count)
						.Append("；最近记录距今毫秒=").Append(Math.Max(0L, now - bucket.LastRecord))
						.Append("；字段最近记录=[");
					var separated = false;
					foreach (var item in bucket.Fields) {
						if (separated) text.Append(" | ");
						separated = true;
						text.Append("字段记录=").Append(item.Key).Append("；").Append(item.Value.Text).Append("（本段次数=").Append(item.Value.Count).Append('）');
					}
					text.Append(']');
					bucket.Fields.Clear(); bucket.Count = 0; bucket.Published = true;
					// Clamped so the addition cannot overflow; now = 1000 gives Next = 31000.
					bucket.Next = now > long.MaxValue - 30000L ? long.MaxValue : now + 30000L;
					try { emit(text.ToString()); } catch { }
				}
			} catch { }
		}

		private sealed class Field {
			internal string Text;
			internal long Count;
		}

		private sealed class Category {
			internal long Next, LastRecord, Count;
			internal bool Published;
			internal readonly Dictionary<string, Field> Fields = new Dictionary<string, Field>(StringComparer.Ordinal);
		}
	}
}
