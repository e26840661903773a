// Stand-in for the maker's library BelsaTra.Utils: the product generation, the setup log folder and
// the string resources of the shipped languages. Only the members that SoltaTix calls.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace BelsaTra.Utils
{
	public static class GlobalUtils
	{
		public static int TormeraAppGeneration { get; } = 2024;
		public static bool IsTormeraForever { get; } = false;

		public static String GetSetupLogsFolder()
		{
			String folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Tormera", "SetupLogs");
			Directory.CreateDirectory(folder);
			return folder;
		}

		// null when no file matches
		public static String GetOldestFile(String folder, String pattern)
		{
			return new DirectoryInfo(folder).GetFiles(pattern).OrderBy(file => file.CreationTimeUtc).Select(file => file.FullName).FirstOrDefault();
		}
	}

	public static class LanguageSupport
	{
		public static readonly String[] Languages = { "en", "de" };

		public static String CurrentLanguage { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

		static ResourceDictionary loadedStrings;

		// loads Languages/<CurrentLanguage>/<fileName> of the assembly appName in place of the strings loaded before
		public static void loadStringResources(String appName, String fileName)
		{
			ResourceDictionary strings = new ResourceDictionary();
			strings.Source = new Uri(String.Format("pack://application:,,,/{0};component/Languages/{1}/{2}", appName, CurrentLanguage, fileName), UriKind.Absolute);

			var dictionaries = Application.Current.Resources.MergedDictionaries;
			if (loadedStrings != null)
				dictionaries.Remove(loadedStrings);
			dictionaries.Add(strings);
			loadedStrings = strings;
		}

		public static String getStringResource(String key)
		{
			return loadedStrings[key] as String;
		}
	}

	public static class LocalizedLanguages
	{
		// the language's own name
		public static String GetDisplayName(String language)
		{
			return CultureInfo.GetCultureInfo(language).NativeName;
		}
	}
}
