/*
 * Checks how ConfigFile reads ini text into its properties, maps view names to TormeraViewType,
 * updates the view after install and writes a file that loads back. Each test writes its settings
 * to a fresh temporary folder through load, which the ViewDependentData tests also call. The save
 * error test installs TestLog first so the error can be found.
 */
using System.IO;
using ManagedInterfaces;
using Xunit;

namespace SoltaTix.Tests
{
	public class ConfigFileTests
	{
		/// <summary>
		/// Writes the text as SoltaTix.ini in a new folder and returns a ConfigFile loaded from it,
		/// so every call starts from its own file.
		/// </summary>
		internal static ConfigFile load(string settings)
		{
			string iniFile = Path.Combine(TestFolders.create(), "SoltaTix.ini");
			File.WriteAllText(iniFile, settings);
			ConfigFile configFile = new ConfigFile();
			configFile.loadConfigFile(iniFile);
			return configFile;
		}

		[Fact]
		public void loadConfigFileReadsTheKeysItKnows()
		{
			// Spaces around the equals sign, an unknown key and a line without an equals sign are
			// mixed in to show that none of them disturbs the known keys. Version is expected in
			// both ProductVersion and InstallerVersion.
			ConfigFile configFile = load("TormeraView = MusicRecorder\r\nVersion=2024.1.2.3\r\nPartnerID=7\r\nAffiliateID=42\r\nLicense=L-1\r\n" +
				"FreeForAccount=1\r\nProductActivationDialogNeeded=0\r\nAskNameAtActivation=1\r\nLoginAtActivationIsOptional=1\r\nUnknown=1\r\nno setting\r\n");

			Assert.Equal(TormeraViewType.MusicRecorder, configFile.TormeraView);
			Assert.Equal("MusicRecorder", configFile.ViewNameInIniFile);
			Assert.Equal("2024.1.2.3", configFile.ProductVersion);
			Assert.Equal("2024.1.2.3", configFile.InstallerVersion);
			Assert.Equal("7", configFile.PartnerId);
			Assert.Equal("42", configFile.AffiliateId);
			Assert.Equal("L-1", configFile.License);
			Assert.True(configFile.IsFreeForAccount);
			Assert.False(configFile.IsProductActivationDialogNeeded);
			Assert.True(configFile.AskNameAtProductActivation);
			Assert.True(configFile.LoginAtActivationIsOptional);
		}

		/// <summary>
		/// An unknown or absent name falls back to the TormeraOne view under that name, while
		/// VelmeDex maps to the TormeraOne view but keeps its own name.
		/// </summary>
		[Theory]
		[InlineData("TormeraView=NoSuchView\r\n", "TormeraOne")]
		[InlineData("PartnerID=7\r\n", "TormeraOne")]
		[InlineData("TormeraView=VelmeDex\r\n", "VelmeDex")]
		public void unknownOrMissingViewIsTormeraOne(string settings, string viewName)
		{
			ConfigFile configFile = load(settings);

			Assert.Equal(TormeraViewType.TormeraOne, configFile.TormeraView);
			Assert.Equal(viewName, configFile.ViewNameInIniFile);
		}

		[Fact]
		public void updateTakesTheInstalledViewAndKeepsTheNameOfTheSameView()
		{
			ConfigFile configFile = load("TormeraView=VelmeDex\r\n");
			// Setting the view the file already maps to leaves the ini name in place, while a
			// different view number then replaces both the view and the name.
			configFile.setPreInstalledView((int)TormeraViewType.TormeraOne);
			Assert.Equal("VelmeDex", configFile.ViewNameInIniFile);

			configFile.setPreInstalledView(1029);
			Assert.Equal(TormeraViewType.MusicRecorder, configFile.TormeraView);
			Assert.Equal("MusicRecorder", configFile.ViewNameInIniFile);
		}

		[Fact]
		public void savedConfigFileLoadsBack()
		{
			ConfigFile saved = load("TormeraView=TormeraPlay\r\nVersion=2024.5.0.1\r\nPartnerID=61000\r\nAffiliateID=9\r\n");
			string updateIni = Path.Combine(TestFolders.create(), "SoltaTix.ini");
			saved.saveConfigFile(updateIni);

			ConfigFile loaded = new ConfigFile();
			loaded.loadConfigFile(updateIni);
			Assert.Equal(TormeraViewType.TormeraPlay, loaded.TormeraView);
			Assert.Equal("2024.5.0.1", loaded.ProductVersion);
			Assert.True(loaded.IsVelmeDexPartner);
			Assert.Equal("9", loaded.AffiliateId);
		}

		[Fact]
		public void configFileThatCannotBeWrittenIsReported()
		{
			TestLog log = TestLog.install();

			// The Update subfolder is never created, so the write fails, and the error is expected
			// to name the path by its last two parts.
			new ConfigFile().saveConfigFile(Path.Combine(TestFolders.create(), "Update", "SoltaTix.ini"));

			Assert.Contains(log.errors, error => error.StartsWith("Failed to create / write file 'Update/SoltaTix.ini'"));
		}
	}
}
