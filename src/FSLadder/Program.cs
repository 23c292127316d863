/*
 * Starts the application. It picks the UI culture from the stored language setting, then runs the
 * main form. setLanguage resolves a language choice into a culture for the current thread and
 * writes the resolved choice back to the settings. SerializeOperandCommentName holds an operand as
 * plain fields, together with its comment name, in a serializable form.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;


namespace ElnoNex
{
	[Serializable]
	public struct SerializeOperandCommentName : PLC_Operand.ICommentName
	{
		/// <summary>
		/// Copies the operand's type, value and width, not the reference; getOperand builds a new
		/// operand from these fields.
		/// </summary>
		public SerializeOperandCommentName(PLC_Operand op, string name)
		{
			optype_ = op.Type_;
			value_ = op.Value_;
			isLong_ = op.IsLong_;
			opCommName_ = name;
		}

		public PLC_Operand.OpType optype_;
		public int value_;
		public bool isLong_;
		public string opCommName_;
		public PLC_Operand getOperand()
		{
			return new PLC_Operand(optype_, value_, isLong_);
		}
		public string getOpCommName()
		{
			return opCommName_;
		}
	}

	static class Program
	{
		private static Language activeLanguage_ = Language.Default;
		private static CultureInfo culture_ = CultureInfo.CurrentCulture;
		internal static Language ActiveLanguage_ { get { return activeLanguage_; } }
		internal static CultureInfo Culture_ { get { return culture_; } }

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			int checkNum = Properties.Settings.Default.Language;
			// A stored value outside 0..2 is replaced with 1 before it is cast to Language.
			if (checkNum < 0 || 3 <= checkNum)
			{//c.f. Settings.settins,Settings.Designer.cs
				checkNum = 1;
			}
			setLanguage((Language)checkNum);
			// The language is set before the form is created, so the culture is already in force
			// when the form builds its UI.
			Application.Run(new frmBase());
		}

		internal static void setLanguage(Language lang)
		{
			CultureInfo ci = CultureInfo.CurrentCulture;
			switch (lang)
			{
				case Language.Default: 
					// Default resolves to Japanese only when the current culture's language is
					// "ja"; any other language gives English.
					if (ci.TwoLetterISOLanguageName == "ja")
					{
						ci = new CultureInfo("ja");
						activeLanguage_ = Language.Japanese;
					}
					else
					{
						ci = new CultureInfo("en");
						activeLanguage_ = Language.English;
					}
					break;
				case Language.English: 
					ci = new CultureInfo("en");
						activeLanguage_ = Language.English;
					break;
				case Language.Japanese: 
						ci = new CultureInfo("ja");
						activeLanguage_ = Language.Japanese;
					break;
				// An unknown value returns without changing the culture or the stored setting.
				default: return;
			}
			Thread.CurrentThread.CurrentCulture = ci;
			Thread.CurrentThread.CurrentUICulture = ci;
			culture_ = ci;
			// The resolved language is stored rather than Default, so a later start uses it
			// directly instead of checking the system culture again.
			Properties.Settings.Default.Language =(int) activeLanguage_;
		}
	}
}
