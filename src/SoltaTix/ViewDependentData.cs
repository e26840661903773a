/*
 * Picks, from the configured view, the product's display name, the MSI file inside the setup
 * archive and the default install folder, and keeps them in one static instance. createInstance
 * must run before Instance is read, as Instance is null until then. The name is built from three
 * parts so that the middle one can be drawn in a different colour. Every view shown here leaves
 * the part-3 text and the resource ids empty.
 */
using System;
using ManagedInterfaces;

namespace SoltaTix
{
	/// <summary>
	/// What the installer shows and installs for the configured view: the product's name, the view's
	/// MSI inside the setup archive and the default install folder. A resource id that a view doesn't
	/// have is an empty string.
	/// </summary>
	public class ViewDependentData
	{
		public static ViewDependentData Instance { get; private set; }

		/// <summary>
		/// E.g. "Tormera " + "Radio" + "" gives "Tormera Radio".
		/// </summary>
		public String ProductName { get { return ProductName_Part1 + ProductName_Part2 + ProductName_Part3; } }
		public String ProductName_Part1 { get; private set; }
		public String ProductName_Part2 { get; private set; }	// the coloured part of the header
		/// <summary>
		/// Empty unless set; no view here sets it.
		/// </summary>
		public String ProductName_Part3 { get; private set; } = String.Empty;
		public String ProductName_ChooseFolderText { get; private set; } = String.Empty;
		public String ProductName_2_BrushResId { get; private set; } = String.Empty;
		public String MainBrushResId { get; private set; } = String.Empty;
		public String ProgressBgBrushResId { get; private set; } = String.Empty;
		public String MsiFileName { get; private set; }
		public String DefaultInstallFolder { get; private set; }

		/// <summary>
		/// Private, so instances come only from createInstance.
		/// </summary>
		ViewDependentData(String part1, String part2, String viewName)
		{
			ProductName_Part1 = part1;
			ProductName_Part2 = part2;
			// E.g. view name "TormeraRadio" gives "TormeraRadio.msi".
			MsiFileName = viewName + ".msi";
			// E.g. "%ProgramFiles%\Tormera\Tormera Radio", left unexpanded until
			// CiceApp.setDefaultInstallationFolder expands it.
			DefaultInstallFolder = @"%ProgramFiles%\Tormera\" + ProductName;
		}

		public static void createInstance(ConfigFile configFile)
		{
			switch (configFile.TormeraView)
			{
				case TormeraViewType.TormeraRadio: Instance = new ViewDependentData("Tormera ", "Radio", "TormeraRadio"); break;
				case TormeraViewType.TormeraMovie: Instance = new ViewDependentData("Tormera ", "Movie", "TormeraMovie"); break;
				case TormeraViewType.TormeraMusic: Instance = new ViewDependentData("Tormera ", "Music", "TormeraMusic"); break;
				case TormeraViewType.TormeraVision: Instance = new ViewDependentData("Tormera ", "Vision", "TormeraVision"); break;
				case TormeraViewType.MusicRecorder: Instance = new ViewDependentData("Music ", "Recorder", "MusicRecorder"); break;
				case TormeraViewType.TormeraTVRecorder: Instance = new ViewDependentData("Tormera ", "TV Recorder", "TormeraTVRecorder"); break;
				case TormeraViewType.MusicEdition: Instance = new ViewDependentData("Music ", "Edition", "MusicEdition"); break;
				case TormeraViewType.TormeraZalneTia: Instance = new ViewDependentData("Tormera ", "ZalneTia", "TormeraZalneTia"); break;
				case TormeraViewType.RadioEdition: Instance = new ViewDependentData("Radio ", "Edition", "RadioEdition"); break;
				case TormeraViewType.VisionEdition: Instance = new ViewDependentData("Vision ", "Edition", "VisionEdition"); break;
				case TormeraViewType.TormeraOneEdition: Instance = new ViewDependentData("Tormera One ", "Edition", "TormeraOneEdition"); break;
				case TormeraViewType.TormeraPlay: Instance = new ViewDependentData("Tormera ", "Play", "TormeraPlay"); break;
				// TormeraOne, Invalid, AV_None and any value not listed above all fall back to
				// Tormera One.
				default: Instance = new ViewDependentData("Tormera ", "One", "TormeraOne"); break;
			}
		}
	}
}
