/*
 * Keeps the application's settings in static fields loaded from the stored user settings, and
 * writes them back on request. The static constructor picks the language, then Init reads and
 * range-checks the rest; Reset runs Init again after restoring the stored defaults. Each setter
 * raises its change event only when the value really changes. Window positions round-trip through
 * one semicolon-separated string.
 */
using ElnoNex.Properties;
using ElnoNex.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Markup;
using UTILS;

namespace ElnoNex
{
	internal static class SettingManager
	{
		static Dictionary<UIWindowType, WindowPositionAndSize> wpsDict = null;
		/// <summary>
		/// csTypeLadderLast_ holds the scheme that was in use before the latest change; after
		/// loading it equals the current one.
		/// </summary>
		static ColorSchemeType csTypeLadder_, csTypeLadderLast_;
		static double blockSideLength_;
		static ColorSchemeType csTypeMPE_;
		static string fontFamilySourceMPE_;

		private static Language activeLanguage_ = Language.Default;
		private static CultureInfo culture_ = CultureInfo.CurrentCulture;

		private static UIColorScheme csUser_;
		public static UIColorScheme CSUser => csUser_ ?? (csUser_ = GetUserColorScheme()); // made on first use: SettingManager loads without WPF (Mono)



		public delegate void ValueChanged();
		public static event ValueChanged CSTypeLadder_Changed, BlockSideLength_Changed, CSTypeMPE_Changed, FontFamilySourceMPE_Changed, Language_Changed;

		#region Public Members

		static SettingManager()
		{
			int lang = Settings.Default.Language;
			// Any stored value other than Japanese, including Default, starts the app in English.
			if (lang != (int)Language.Japanese) { lang = (int)Language.English; }
			SetLanguage((Language)lang);
			
			Init();
		}

		public static Language ActiveLanguage_ { get { return activeLanguage_; } }
		public static CultureInfo Culture_ { get { return culture_; } }

		public static bool IsSaveWPSOnExit { get; set; }

		public static ColorSchemeType CSTypeLadder
		{
			get { return csTypeLadder_; }
			set
			{
				if (value == csTypeLadder_) { return; }

				// The old value is kept for CSTypeLadderLast before the switch and the event.
				csTypeLadderLast_ = csTypeLadder_;
				csTypeLadder_ = value;

				CSTypeLadder_Changed?.Invoke();
			}
		}
		public static ColorSchemeType CSTypeLadderLast
		{
			get { return csTypeLadderLast_; }
		}

		public static double BlockSideLength
		{
			get { return blockSideLength_; }
			set
			{
				if (value == blockSideLength_) { return; }

				blockSideLength_ = value;

				BlockSideLength_Changed?.Invoke();
			}
		}

		public static ColorSchemeType CSTypeMPE
		{
			get { return csTypeMPE_; }
			set
			{
				if (value == csTypeMPE_) { return; }

				csTypeMPE_ = value;

				CSTypeMPE_Changed?.Invoke();
			}
		}

		public static string FontFamilySourceMPE
		{
			get { return fontFamilySourceMPE_; }
			set
			{
				if (value == fontFamilySourceMPE_) { return; }

				fontFamilySourceMPE_ = value;

				FontFamilySourceMPE_Changed?.Invoke();
			}
		}

		#region WindowPositionAndSize

		public static WindowPositionAndSize GetWindowPositionAndSize(UIWindowType winType) { return wpsDict.TryGetValue(winType, out WindowPositionAndSize wps) ? wps : null; }
		public static void SetWindowPositionAndSize(UIWindowType winType, WindowPositionAndSize wps)
		{
			// Window types outside MAIN..FILE_MANAGER_PLCv3 are ignored. A null entry may be
			// stored but is skipped when saving.
			if (Utils.IsNotInInterval(winType, UIWindowType.MAIN, UIWindowType.FILE_MANAGER_PLCv3))
			{
				return;
			}

			wpsDict[winType] = wps;
		}

		public static void SavePositionAndSizeOfWindows()
		{

			// Capacity guesses 41 characters per entry plus one. Entries are joined with ';' and
			// read back by GetWPSDictionary.
			var sb = new StringBuilder((wpsDict?.Count ?? 0) * 41 + 1);
			if (wpsDict != null)
			{
				foreach (var kvp in wpsDict)
				{
					var wps = kvp.Value;
					if (wps == null) { continue; }

					sb.Append(wps.ToDictionaryKVPString(kvp.Key));
					sb.Append(';');
				}
			}

			Settings.Default.WPSDict = sb.ToString();
			Settings.Default.Save();
		}

		#endregion WindowPositionAndSize

		public static void SaveSettings()
		{
			Settings.Default.Language = (byte)activeLanguage_;

			Settings.Default.IsSaveWPSOnExit = IsSaveWPSOnExit;
			Settings.Default.csTypeLadder = (Byte)CSTypeLadder;

			Settings.Default.BlockSideLength = BlockSideLength;

			Settings.Default.csTypeMPE = (Byte)CSTypeMPE;
			Settings.Default.fontFamilyMPE = FontFamilySourceMPE;

			if (csUser_ != null) { SaveUserColorScheme(); } // not made yet: the setting holds it unchanged (and SaveSettings runs without WPF)

			// Both branches end in one Save call; in the first it happens inside
			// SavePositionAndSizeOfWindows.
			if (IsSaveWPSOnExit)
			{
				SavePositionAndSizeOfWindows();
			}
			else
			{
				Settings.Default.Save();
			}
		}

		static void SaveUserColorScheme() { Settings.Default.csUser = XamlWriter.Save(csUser_); }

		#region Language

		public static void SetLanguage(Language lang)
		{
			// Default is resolved against the current thread culture, which an earlier call may
			// already have replaced.
			CultureInfo newCulture = CultureInfo.CurrentCulture;
			switch (lang)
			{
				// Unknown values change nothing and raise no event.
				default:
					return;
				case Language.Default:
					if (newCulture.TwoLetterISOLanguageName == "ja")
					{
						newCulture = new CultureInfo("ja");
						activeLanguage_ = Language.Japanese;
					}
					else
					{
						newCulture = new CultureInfo("en");
						activeLanguage_ = Language.English;
					}
					break;
				case Language.English:
					newCulture = new CultureInfo("en");
					activeLanguage_ = Language.English;
					break;
				case Language.Japanese:
					newCulture = new CultureInfo("ja");
					activeLanguage_ = Language.Japanese;
					break;
			}

			System.Threading.Thread.CurrentThread.CurrentCulture = newCulture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = newCulture;
			culture_ = newCulture;

			// Raised even when the language stays the same.
			Language_Changed?.Invoke();
		}

		#endregion Language

		public static void Reset()
		{
			Settings.Default.Reset();

			// The user scheme and the language are written back after the reset so they survive
			// it; reading CSUser creates the scheme if needed.
			Settings.Default.csUser = XamlWriter.Save(CSUser);

			Settings.Default.Language = (byte)activeLanguage_;

			Init();

			// Language_Changed is not raised, because the language is kept.
			CSTypeLadder_Changed?.Invoke();
			BlockSideLength_Changed?.Invoke();

			CSTypeMPE_Changed?.Invoke();
			FontFamilySourceMPE_Changed?.Invoke();
		}

		#endregion Public Members

		#region Private Methods

		static UIColorScheme GetUserColorScheme()
		{
			UIColorScheme csUser = null;
			string strCSV = Settings.Default.csUser;

			if (!string.IsNullOrEmpty(strCSV))
			{
				try
				{
					// Text that fails to parse, or that is not a scheme, falls back to a copy of
					// the default scheme.
					csUser = XamlReader.Parse(strCSV) as UIColorScheme;
				}
				catch { csUser = null; }
			}

			if (csUser == null)
			{
				csUser = UIColorSchemes.Default.CloneCurrentValue() as UIColorScheme;
			}

			return csUser;
		}

		static Dictionary<UIWindowType, WindowPositionAndSize> GetWPSDictionary(string wpsdString)
		{
			Dictionary<UIWindowType, WindowPositionAndSize> dict = new Dictionary<UIWindowType, WindowPositionAndSize>();
			if (string.IsNullOrEmpty(wpsdString))
			{
				return dict;
			}

			foreach (string kvpString in Utils.LazySplit(wpsdString, ";", StringSplitOptions.RemoveEmptyEntries))
			{
				// Entries that fail to parse or have no value are dropped, and a repeated key
				// keeps the last one.
				if (WindowPositionAndSize.TryGetWPSDictionaryKVP(kvpString, out KeyValuePair<UIWindowType, WindowPositionAndSize> kvp) && kvp.Value != null)
				{
					dict[kvp.Key] = kvp.Value;
				}
			}
			return dict;
		}

		static void Init()
		{
			IsSaveWPSOnExit = Settings.Default.IsSaveWPSOnExit;

			wpsDict = GetWPSDictionary(Settings.Default.WPSDict);

			// Out-of-range stored values fall back: scheme types outside 0..3 become 0, and a
			// block side outside 32..216 becomes 72.
			csTypeLadder_ = (ColorSchemeType)(Utils.IsInInterval(Settings.Default.csTypeLadder, 0, 3) ? Settings.Default.csTypeLadder : 0);
			csTypeLadderLast_ = csTypeLadder_;
			blockSideLength_ = Utils.IsInInterval(Settings.Default.BlockSideLength, 32.0, 216.0) ? Settings.Default.BlockSideLength : 72.0;

			csTypeMPE_ = (ColorSchemeType)(Utils.IsInInterval(Settings.Default.csTypeMPE, 0, 3) ? Settings.Default.csTypeMPE : 0);
			fontFamilySourceMPE_ = Settings.Default.fontFamilyMPE;
		}

		#endregion Private Methods
	}
}
