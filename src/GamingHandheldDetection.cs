/*
 * Decides whether the machine is a known gaming handheld from BIOS identity strings in the
 * registry. Detected and Reason both ask one shared InventoryCache, which keeps a readable result
 * for good and retries unreadable ones up to three attempts spaced 5000 ms apart. Matching
 * normalizes each string to uppercase alphanumeric words, tries the system manufacturer and model
 * first and the baseboard pair second, and returns the first vendor label that fits.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PaviseApp {
	internal static class GamingHandheldDetection {
		internal sealed class HardwareIdentity { internal string Manufacturer, Model, BoardManufacturer, BoardProduct; }
		internal sealed class Detection {
			internal readonly bool Detected; internal readonly string Reason;
			internal Detection(bool detected, string reason) { Detected = detected; Reason = reason; }
		}

		internal sealed class InventoryCache {
			internal const int RetryDelayMilliseconds = 5000;
			internal const int MaximumAttempts = 3;
			private readonly Func<HardwareIdentity> probe;
			private readonly Func<long> now;
			private readonly object gate = new object();
			private Detection cached;
			private bool complete;
			private int attempts;
			private long retryAfter;
			internal InventoryCache(Func<HardwareIdentity> probe, Func<long> now) {
				if (probe == null || now == null) throw new ArgumentNullException();
				this.probe = probe; this.now = now;
			}
			internal Detection Read() {
				lock (gate) {
					// Returns early once a result is final, or while a failed read's retry delay
					// is still running; with no cached value yet it always probes.
					if (complete || cached != null && now() < retryAfter) return cached;
					attempts++;
					try {
						var id = probe();
						if (id == null) throw new InvalidOperationException("Hardware identity unavailable");
						// A probe that yields neither a complete system pair nor a complete board
						// pair is treated as a failed read, so it is retried.
						if (!HasIdentityPair(id.Manufacturer, id.Model) && !HasIdentityPair(id.BoardManufacturer, id.BoardProduct))
							throw new InvalidOperationException("Hardware identity fields unavailable");
						var system = MatchSystem(id.Manufacturer, id.Model);
						if (system.Length == 0) system = MatchBoard(id.BoardManufacturer, id.BoardProduct);
						// A readable identity that matches nothing is still final, reporting
						// handheld-not-confirmed.
						cached = new Detection(system.Length > 0, system.Length > 0 ? system : "handheld-not-confirmed");
						complete = true;
					} catch (Exception) {
						// Failures at 0 and 6000 ms report retry-pending and allow a new probe
						// 5000 ms later; the third failure reports retries-exhausted and becomes
						// final.
						complete = attempts >= MaximumAttempts;
						cached = new Detection(false, complete ? "inventory-read-failed; retries-exhausted" : "inventory-read-failed; retry-pending");
						retryAfter = now() + RetryDelayMilliseconds;
					}
					return cached;
				}
			}
		}

		private static string Normalize(string value) {
			// Uppercases and turns every run of characters outside A-Z and 0-9 into one space, so
			// "ASUSTeK Computer Inc." becomes "ASUSTEK COMPUTER INC" and null becomes empty.
			return Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"[^A-Z0-9]+", " ").Trim();
		}
		private static bool HasIdentityPair(string manufacturer, string model) {
			return Normalize(manufacturer).Length > 0 && Normalize(model).Length > 0;
		}
		private static bool Has(string value, string pattern) {
			return Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant);
		}
		internal static bool IsHandheld(string manufacturer, string model, string cpuName) {
			return MatchSystem(manufacturer, model).Length > 0;
		}

		/// <summary>
		/// Checks vendors in order and returns the first label whose make and model patterns both
		/// match, or empty when either string normalizes to empty or nothing matches.
		/// </summary>
		private static string MatchSystem(string manufacturer, string model) {
			var make = Normalize(manufacturer);
			var desc = Normalize(model);
			if (make.Length == 0 || desc.Length == 0) return "";
			if (Has(make, @"\bASUS(?:TEK)?\b") && (Has(desc, @"\bROG (?:XBOX )?ALLY\b") || Has(desc, @"\b(?:RC71L|RC72LA|RC73YA|RC73XA)\b")))
				return "asus-rog-ally";
			if (Has(make, @"\bLENOVO\b") && (Has(desc, @"\bLEGION GO\b") || Has(desc, @"\b(?:83E1|83L3|83N6|83N0|83N1)(?:[A-Z0-9]{6})?\b")))
				return "lenovo-legion-go";
			if (Has(make, @"\bMSI\b|\bMICRO STAR\b") && Has(desc, @"\bCLAW\b")) return "msi-claw";
			// Anchored to the whole model, so "STEAMDECK" and "STEAM DECK" match but any extra
			// word does not.
			if (Has(make, @"\bVALVE\b") && Has(desc, @"^(?:STEAM ?DECK|JUPITER|GALILEO)$"))
				return "valve-steam-deck";
			if (Has(make, @"\bGPD\b") && (Has(desc, @"^(?:GPD ?)?WIN(?: ?(?:MAX|MINI))?(?: ?[0-9]+)?(?: |$)") || Has(desc, @"^(?:G1618 0[345]|G1617 (?:01|02(?: L)?)|G1619 0[145])$")))
				return "gpd-win";
			if (Has(make, @"\bAYANEO\b") && Has(desc, @"^(?:AYANEO ?)?(?:AIR(?: 1S| PLUS| PRO)?|AIR1S|AIRPLUS|2S?|3|GEEK(?: 1S)?|GEEK1S|NEXT(?: PRO| II| 2)?|NEXTPRO|NEXTII|KUN|SLIDE|FLIP(?: KB| DS| 1S)?)(?: |$)"))
				return "ayaneo-handheld";
			if (Has(make, @"\b(?:ONE NETBOOK|ONENETBOOK|ONEXPLAYER)\b") && Has(desc, @"^(?:ONE ?XPLAYER|ONE ?XFLY)(?=[0-9]| |$)"))
				return "onexplayer-handheld";
			if (Has(make, @"\bAOKZOE\b") && Has(desc, @"^(?:AOKZOE )?A1(?: ?PRO)?(?: |$)"))
				return "aokzoe-handheld";
			return "";
		}

		/// <summary>
		/// Used only when the system pair gives no match; the make must equal the vendor name
		/// exactly, and the label gains a board-identity suffix.
		/// </summary>
		private static string MatchBoard(string manufacturer, string productName) {
			var make = Normalize(manufacturer);
			var product = Normalize(productName);
			if (make == "AYANEO" && Has(product, @"^(?:AYANEO 2|AIR|AIR 1S|AIR PRO|AB05 MENDOCINO|FLIP|GEEK|KUN)$"))
				return "ayaneo-handheld; board-identity";
			if (make == "ONE NETBOOK" && Has(product, @"^(?:ONE XPLAYER|ONEXPLAYER 2|ONEXPLAYER F1|ONEXPLAYER MINI A07|ONEXPLAYER MINI PRO|ONEXPLAYER X1)$"))
				return "onexplayer-handheld; board-identity";
			if (make == "AOKZOE" && Has(product, @"^AOKZOE A1(?: AR07| PRO)$"))
				return "aokzoe-handheld; board-identity";
			return "";
		}

		/// <summary>
		/// One cache for the whole process, so Detected and Reason read the same probe results.
		/// </summary>
		private static readonly InventoryCache inventory = new InventoryCache(ReadInventory, Milliseconds);
		internal static bool Detected { get { return inventory.Read().Detected; } }
		internal static string Reason { get { return inventory.Read().Reason; } }

		private static HardwareIdentity ReadInventory() {
			var identity = new HardwareIdentity();
			// A missing key leaves every field null, which Read counts as a failed attempt.
			using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS")) {
				if (key != null) {
					identity.Manufacturer = key.GetValue("SystemManufacturer") as string;
					identity.Model = key.GetValue("SystemProductName") as string;
					identity.BoardManufacturer = key.GetValue("BaseBoardManufacturer") as string;
					identity.BoardProduct = key.GetValue("BaseBoardProduct") as string;
				}
			}
			return identity;
		}

		/// <summary>
		/// Splits the timestamp into whole seconds and remainder so t * 1000 cannot overflow; with
		/// f = 10,000,000 and t = 25,000,000 this gives 2000 + 500 = 2500 ms.
		/// </summary>
		private static long Milliseconds() { long t = System.Diagnostics.Stopwatch.GetTimestamp(), f = System.Diagnostics.Stopwatch.Frequency; return t / f * 1000L + t % f * 1000L / f; }
	}
}
