// Stand-in for the maker's library ManagedInterfaces: the product views, the product rules that
// SoltaTix asks and the server logging interface. Only the members that SoltaTix calls.
using System;

namespace ManagedInterfaces
{
	public enum TormeraViewType
	{
		Invalid = 0,
		AV_None = 1000,
		TormeraOne = 1001,
		TormeraRadio = 1002,
		TormeraMovie = 1003,
		TormeraMusic = 1004,
		TormeraVision = 1005,
		TormeraTVRecorder = 1006,
		MusicEdition = 1007,
		TormeraZalneTia = 1008,
		RadioEdition = 1009,
		VisionEdition = 1010,
		TormeraOneEdition = 1011,
		TormeraPlay = 1012,
		MusicRecorder = 1029
	}

	public static class TormeraProducts
	{
		public static TormeraViewType getViewType(int viewId)
		{
			return Enum.IsDefined(typeof(TormeraViewType), viewId) ? (TormeraViewType)viewId : TormeraViewType.Invalid;
		}

		public static bool isTormeraOneProductOrSubproduct(TormeraViewType view)
		{
			return view == TormeraViewType.TormeraOne || view == TormeraViewType.TormeraOneEdition;
		}
	}

	public interface ILoggingAPI
	{
		void reportError(String message);
		void reportInfo(String message);
	}
}
