/*
 * Runs the window's import and new-layout dialogs: offering to download a machine's cloud-only
 * ROMs and identify it, importing a picture as a reel's band artwork, asking the user to locate a
 * missing program file, and gathering size, start and machine choices for a new layout. The
 * ContentDialogs are rooted at RootGrid.XamlRoot and act only on the primary button. An imported
 * band is stored through _document.AddAsset before CommitReelBand points the reel at it. The
 * new-layout choices go to NewLayoutOnChosenMachineAsync when a machine file was picked, otherwise
 * to BuildNewLayoutAsync.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Library;
using Sellaren.WinUI.Interop;
using Sellaren.WinUI.Library;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
	private async Task OfferCloudIdentifyAsync(LibraryVersion version)
	{
		// The field is read once into a local, so the call after the awaited dialog uses the same
		// service checked here; with no library service nothing is shown.
		LibraryService library = _library;
		if (library == null)
		{
			return;
		}
		ContentDialog contentDialog = new ContentDialog
		{
			Title = "Download and identify this machine?",
			Content = $"Its game ROMs are on OneDrive only ({SizeText(version.CloudRomBytes)}). Download them " + "and identify the machine? They stay on this PC afterwards.",
			PrimaryButtonText = "Download and identify",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Close,
			XamlRoot = RootGrid.XamlRoot
		};
		// Close is the default button, so pressing Enter cancels; on consent the paths of every
		// layout in the version go to IdentifyOne in one call.
		if (await contentDialog.ShowAsync() == ContentDialogResult.Primary)
		{
			library.IdentifyOne(version.Layouts.Select((LibraryEntry l) => l.Path));
		}
	}

	private async Task ImportReelBandAsync((int, int) key, string title)
	{
		string text = await PickArtworkFileAsync();
		if (text == null)
		{
			return;
		}
		string fileName = Path.GetFileName(text);
		string path;
		try
		{
			byte[] result = await File.ReadAllBytesAsync(text);
			(int, int)? size = ImagePixelSize.TryRead(result);
			// Rejects a file whose size TryRead cannot read or whose width or height is not
			// positive, and then nothing is added to the document.
			if (size is not { Item1: > 0, Item2: > 0 })
			{
				StatusText.Text = "Could not load " + fileName + " as a band: it is not a picture this program reads.";
				return;
			}
			// The reel number is the key's second item plus one, so picking stars.png for key (0,
			// 2) stores the asset as stars-reel3-band.png.
			string name = string.Create(CultureInfo.InvariantCulture, $"{Path.GetFileNameWithoutExtension(fileName)}-reel{key.Item2 + 1}-band{Path.GetExtension(fileName)}");
			path = _document.AddAsset(result, name);
		}
		catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is InvalidOperationException)
		{
			// Only I/O, access and invalid-operation failures are reported here; any other
			// exception leaves the method.
			StatusText.Text = "Could not import " + fileName + ": " + exception.Message;
			return;
		}
		// Every failing branch above returns, so path is set here; the lambda copies the reel with
		// only BandImage replaced by the name AddAsset returned.
		CommitReelBand(key, reel => reel with { BandImage = path }, title + " now draws with the band picture " + fileName + ". Save the layout to keep it.");
	}

	private async Task<string> LocateMissingProgramFileAsync(ProgramFileMissingException missing)
	{
		// Collects optional sentences for the dialog text; an expected size of 524288 becomes " It
		// must be 524,288 bytes." under the current culture's digit grouping.
		string text = string.Empty;
		long? expectedSize = missing.ExpectedSize;
		if (expectedSize.HasValue)
		{
			long valueOrDefault = expectedSize.GetValueOrDefault();
			text += $" It must be {valueOrDefault:N0} bytes.";
		}
		string expectedSha = missing.ExpectedSha256;
		if (expectedSha != null)
		{
			text = text + " Its SHA-256 is " + expectedSha + ".";
		}
		ContentDialog contentDialog = new ContentDialog
		{
			Title = "Locate " + missing.FileName,
			Content = new TextBlock
			{
				Text = string.Concat($"{Path.GetFileName(missing.ProgramPath)} needs {missing.FileName}, {missing.Requirement}, " + $"and it is not in the set's folder ({missing.SearchedFolder}).{text}\n\n", "Locate it and SELLAREN checks it and copies it into the layout, so the saved layout needs nothing outside itself."),
				TextWrapping = TextWrapping.Wrap
			},
			PrimaryButtonText = "Locate...",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
			XamlRoot = RootGrid.XamlRoot
		};
		if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
		{
			// Null tells the caller the user cancelled; otherwise the result is whatever the file
			// picker returns.
			return null;
		}
		// The exact file name is offered as the first filter, then a filter for its extension if
		// it has one, then all files; prog.bin gives prog.bin, *.bin and *.*.
		string extension = Path.GetExtension(missing.FileName);
		(string, string)[] accepted = ((extension.Length <= 0) ? new (string, string)[2]
		{
			(missing.FileName, missing.FileName),
			("All files", "*.*")
		} : new (string, string)[3]
		{
			(missing.FileName, missing.FileName),
			(extension + " files", "*" + extension),
			("All files", "*.*")
		});
		// The picker opens in the folder that was searched when it still exists, else in the
		// layouts folder.
		return FileDialog.PickSingleFile(_hwnd, Directory.Exists(missing.SearchedFolder) ? missing.SearchedFolder : LayoutsFolder(), accepted, "Locate " + missing.FileName, null, 0);
	}

	private async Task NewLayoutAsync()
	{
		// Kiosk mode never creates layouts, and unsaved changes are kept unless the user agrees to
		// discard them.
		if (_kioskMode)
		{
			return;
		}
		if (_dirty && !await ConfirmDiscardAsync())
		{
			return;
		}
		IProgramLayouts programLayouts = ProgramLayouts.For(_baselineManifest.Board);
		NewLayoutChoices newLayoutChoices = (programLayouts != null) ? programLayouts.NewLayoutChoices : null;
		IReadOnlyList<CanvasPreset> presets = newLayoutChoices?.Presets;
		// Falls back to three built-in sizes when the board offers none; presets[0] seeds both
		// boxes and is the fallback value read later.
		if (presets == null || presets.Count <= 0)
		{
			presets =
			[
				new CanvasPreset("Small (960 x 720)", 960.0, 720.0),
				new CanvasPreset("Medium (1280 x 960)", 1280.0, 960.0),
				new CanvasPreset("Large (1920 x 1440)", 1920.0, 1440.0)
			];
		}
		NumberBox widthBox = new NumberBox
		{
			Minimum = 320.0,
			Maximum = 7680.0,
			Value = presets[0].Width,
			SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
			Header = "Width",
			Width = GalleryTileWidth
		};
		NumberBox heightBox = new NumberBox
		{
			Minimum = 240.0,
			Maximum = 4320.0,
			Value = presets[0].Height,
			SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
			Header = "Height",
			Width = GalleryTileWidth
		};
		StackPanel element = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8.0
		};
		foreach (CanvasPreset preset in presets)
		{
			Button presetButton = new Button { Content = preset.Label };
			// Each button's handler captures its own preset, so clicking it sets both boxes to
			// that preset's size.
			presetButton.Click += delegate
			{
				widthBox.Value = preset.Width;
				heightBox.Value = preset.Height;
			};
			element.Children.Add(presetButton);
		}
		StackPanel sizeRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 16.0,
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
		};
		sizeRow.Children.Add(widthBox);
		sizeRow.Children.Add(heightBox);
		TextBlock chosenMachine = new TextBlock
		{
			Text = _layoutOpen ? "The machine already running: " + MachineNameForNewLayout() : "No machine chosen yet.",
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0.0, 4.0, 0.0, 0.0)
		};
		StackPanel machineButtons = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 8.0
		};
		StackPanel stackPanel = new StackPanel
		{
			Margin = new Thickness(0.0, 0.0, 0.0, 12.0)
		};
		stackPanel.Children.Add(new TextBlock
		{
			Text = "Machine:"
		});
		stackPanel.Children.Add(machineButtons);
		stackPanel.Children.Add(chosenMachine);
		StackPanel stackPanel2 = new StackPanel
		{
			Spacing = 4.0
		};
		stackPanel2.Children.Add(stackPanel);
		stackPanel2.Children.Add(new TextBlock
		{
			Text = "Choose a preset or enter a custom size:"
		});
		stackPanel2.Children.Add(element);
		stackPanel2.Children.Add(sizeRow);
		List<(RadioButton Control, string Id)> startButtons = new List<(RadioButton Control, string Id)>();
		IReadOnlyList<NewLayoutStart> starts = newLayoutChoices?.Starts;
		// Start choices appear only when there are at least two; the first radio button is checked
		// because the list is still empty when it is made.
		if (starts != null && starts.Count > 1)
		{
			StackPanel startPanel = new StackPanel
			{
				Margin = new Thickness(0.0, 16.0, 0.0, 0.0)
			};
			startPanel.Children.Add(new TextBlock
			{
				Text = "Start with:"
			});
			foreach (NewLayoutStart start in starts)
			{
				RadioButton radioButton = new RadioButton
				{
					Content = start.Label,
					GroupName = "NewLayoutStart",
					IsChecked = startButtons.Count == 0
				};
				startButtons.Add((radioButton, start.Id));
				startPanel.Children.Add(radioButton);
			}
			stackPanel2.Children.Add(startPanel);
		}
		// Create starts disabled unless a layout is already open; a successful pick in
		// AddMachineChoice enables it.
		ContentDialog sizeDialog = new ContentDialog
		{
			Title = "New layout",
			Content = stackPanel2,
			PrimaryButtonText = "Create",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
			IsPrimaryButtonEnabled = _layoutOpen,
			XamlRoot = RootGrid.XamlRoot
		};
		// Stays null unless a machine pick succeeds, in which case the new layout is built on the
		// machine already running.
		string machinePath = null;
		AddMachineChoice("Choose ROM...", "Take a program file: the layout is for the machine that runs it.", PickRomForNewLayout);
		AddMachineChoice("Choose Layout...", "Take an existing layout and use the machine behind it, its ROMs and their bindings; none of its own artwork comes with it.", PickLayoutForNewLayout);
		if (await sizeDialog.ShowAsync() != ContentDialogResult.Primary)
		{
			return;
		}
		// A cleared NumberBox reports NaN; that or a non-positive value falls back to the first
		// preset, so with the built-in presets a cleared width becomes 960.
		double width = ((double.IsNaN(widthBox.Value) || widthBox.Value <= 0.0) ? presets[0].Width : widthBox.Value);
		double height = ((double.IsNaN(heightBox.Value) || heightBox.Value <= 0.0) ? presets[0].Height : heightBox.Value);
		// With no radio buttons FirstOrDefault yields a default tuple whose Id is null, so the
		// first offered start or an empty string is used instead.
		string startId = startButtons.FirstOrDefault(((RadioButton Control, string Id) entry) => entry.Control.IsChecked == true).Id;
		if (startId == null)
		{
			startId = newLayoutChoices?.Starts.FirstOrDefault()?.Id;
			if (startId == null)
			{
				startId = string.Empty;
			}
		}
		if (machinePath != null)
		{
			// Sizes are rounded to whole pixels with Math.Round's default half-to-even rule, so
			// 1280.5 becomes 1280.
			await NewLayoutOnChosenMachineAsync(machinePath, new NewLayoutLaunch((int)Math.Round(width), (int)Math.Round(height), startId));
			return;
		}
		await BuildNewLayoutAsync(width, height, startId);

		// Adds a machine button whose pick runs when it is clicked; a null result (cancelled)
		// keeps any earlier choice, and a path is recorded, shown and unlocks Create.
		void AddMachineChoice(string label, string description, Func<string> pick)
		{
			Button choiceButton = new Button { Content = label };
			ToolTipService.SetToolTip(choiceButton, description);
			choiceButton.Click += delegate
			{
				string picked = pick();
				if (picked == null)
				{
					return;
				}
				machinePath = picked;
				chosenMachine.Text = picked;
				sizeDialog.IsPrimaryButtonEnabled = true;
			};
			machineButtons.Children.Add(choiceButton);
		}
	}
}
