namespace CyviRel.Extensibility.ExternalRepositories
{
	/// <summary>
	/// The version of IDOL.
	/// </summary>
	public enum IdolVersion
	{
		/// <summary>
		/// Version 10.
		/// </summary>
		V10,

		/// <summary>
		/// Version 11
		/// </summary>
		V11,

		/// <summary>
		/// Version 12
		/// </summary>
		V12
	}

	/// <summary>
	/// The encoding for the ANSI characters of IDOL.
	/// </summary>
	public enum IdolAnsiEncoding
	{
		/// <summary>
		/// The arabic.
		/// </summary>
		Arabic,

		/// <summary>
		/// The arabic iso.
		/// </summary>
		ArabicIso,

		/// <summary>
		/// The arabic mac.
		/// </summary>
		ArabicMac,

		/// <summary>
		/// The ascii iso.
		/// </summary>
		AsciiIso,

		/// <summary>
		/// The ascii IBM.
		/// </summary>
		AsciiIbm,

		/// <summary>
		/// The chinese simplified.
		/// </summary>
		ChineseSimplified,

		/// <summary>
		/// The chinese traditional.
		/// </summary>
		ChineseTraditional,

		/// <summary>
		/// The cyrillic.
		/// </summary>
		Cyrillic,

		/// <summary>
		/// The cyrillic dos.
		/// </summary>
		CyrillicDos,

		/// <summary>
		/// The cyrillic iso.
		/// </summary>
		CyrillicIso,

		/// <summary>
		/// The cyrilli koi 8.
		/// </summary>
		CyrilliKoi8,

		/// <summary>
		/// The eastern european.
		/// </summary>
		EasternEuropean,

		/// <summary>
		/// The eastern european iso.
		/// </summary>
		EasternEuropeanIso,

		/// <summary>
		/// The euc.
		/// </summary>
		Euc,

		/// <summary>
		/// The greek.
		/// </summary>
		Greek,

		/// <summary>
		/// The greek iso.
		/// </summary>
		GreekIso,

		/// <summary>
		/// The hebrew.
		/// </summary>
		Hebrew,

		/// <summary>
		/// The hebrew iso.
		/// </summary>
		HebrewIso,

		/// <summary>
		/// The jis.
		/// </summary>
		Jis,

		/// <summary>
		/// The korean.
		/// </summary>
		Korean,

		/// <summary>
		/// The latin 3.
		/// </summary>
		Latin3,

		/// <summary>
		/// The latin 5.
		/// </summary>
		Latin5,

		/// <summary>
		/// The latin 6.
		/// </summary>
		Latin6,

		/// <summary>
		/// The latin 7.
		/// </summary>
		Latin7,

		/// <summary>
		/// The latin 9.
		/// </summary>
		Latin9,

		/// <summary>
		/// The northern european.
		/// </summary>
		NorthernEuropean,

		/// <summary>
		/// The northern european iso.
		/// </summary>
		NorthernEuropeanIso,

		/// <summary>
		/// The shift jis.
		/// </summary>
		ShiftJis,

		/// <summary>
		/// The thai.
		/// </summary>
		Thai,

		/// <summary>
		/// The turkish.
		/// </summary>
		Turkish,

		/// <summary>
		/// Unicode (UCS-2).
		/// </summary>
		Ucs2,

		/// <summary>
		/// Unicode (UTF-8).
		/// </summary>
		Utf8,

		/// <summary>
		/// The Vietnamese.
		/// </summary>
		Vietnamese,

		/// <summary>
		/// The western european.
		/// </summary>
		WesternEuropean
	}
}
