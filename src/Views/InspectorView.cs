/*
 * Picks which one of four inspector panels to show from the current selection and collapses the
 * other three. UpdatePanels reads State only when it is called, so the panels follow the selection
 * only as often as it is called again.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.ApplicationModel.Resources;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Dispatching;
using BriroLia.Models;
using BriroLia.Controls;
using Windows.Foundation;
namespace BriroLia.Views;

public sealed partial class InspectorView
{
	private enum InspectorMode
	{
		Sheet,
		SinglePlacement,
		LibrarySticker,
		MultiSelect,
	}

	/// <summary>
	/// Shows the one panel for what is selected: several placements, one placement, a library
	/// sticker, or else the sheet.
	/// </summary>
	internal void UpdatePanels()
	{
		// The checks run in priority order. A count above one wins even when SelectedPlacement is
		// also set, and a placement wins over a library sticker. With nothing selected, the sheet
		// settings show.
		InspectorMode mode = State.SelectionCount > 1 ? InspectorMode.MultiSelect
			: State.SelectedPlacement is not null ? InspectorMode.SinglePlacement
			: State.SelectedSticker is not null ? InspectorMode.LibrarySticker
			: InspectorMode.Sheet;
		SinglePlacementPanel.Visibility = mode == InspectorMode.SinglePlacement ? Visibility.Visible : Visibility.Collapsed;
		MultiSelectPanel.Visibility = mode == InspectorMode.MultiSelect ? Visibility.Visible : Visibility.Collapsed;
		LibraryStickerPanel.Visibility = mode == InspectorMode.LibrarySticker ? Visibility.Visible : Visibility.Collapsed;
		SheetSettingsPanel.Visibility = mode == InspectorMode.Sheet ? Visibility.Visible : Visibility.Collapsed;
	}

}
