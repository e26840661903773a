/*
 * Checks that ViewDependentData.createInstance sets its shared Instance from a config's view:
 * VelmeDex gives the Tormera One names, and the install folder keeps its unexpanded %ProgramFiles%
 * variable.
 */
using Xunit;

namespace SoltaTix.Tests
{
	public class ViewDependentDataTests
	{
		[Theory]
		[InlineData("VelmeDex", "Tormera One", "TormeraOne.msi")]
		[InlineData("MusicRecorder", "Music Recorder", "MusicRecorder.msi")]
		public void createInstanceTakesTheConfiguredView(string view, string productName, string msiFileName)
		{
			ViewDependentData.createInstance(ConfigFileTests.load("TormeraView=" + view + "\r\n"));

			Assert.Equal(productName, ViewDependentData.Instance.ProductName);
			Assert.Equal(msiFileName, ViewDependentData.Instance.MsiFileName);
			Assert.Equal(@"%ProgramFiles%\Tormera\" + productName, ViewDependentData.Instance.DefaultInstallFolder);
		}
	}
}
