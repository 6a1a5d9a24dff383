/*
 * Builds a settings window entirely in code when the node enters the tree, with three tabs:
 * General, Controls and Packs. OpenSettings must be called after _Ready; each call resets the pack
 * edits, rebuilds the pack list and the game's toggles, and syncs the pickers and slider from the
 * current settings before popping up. Pack switches and removals are only staged in _enabling and
 * _removing while the dialog is open. When it hides, ApplyPacks writes them to PackStore, and then
 * display and audio preferences are saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;
using CalnoDex.Audio;
using CalnoDex.Controls;
using CalnoDex.Host;
using CalnoDex.Install;
using CalnoDex.Models;

namespace CalnoDex.Display;

/// <summary>
/// The in-game settings window: display and graphics, character and lighting quality, the game's own
/// toggles, master volume, controls and content packs. Opened from the pause menu, the content packs
/// are shown greyed out; they are only switched on and off from the title screen.
/// </summary>
public partial class GameSettingsDialog : AcceptDialog {
	/// <summary>
	/// Autoload singletons, fetched once in _Ready; the volume slider writes straight into _audio.
	/// </summary>
	AudioSettings _audio;
	DisplaySettings _display;
	HSlider _volume;
	OptionButton _characters;
	OptionButton _lighting;
	GraphicsSettings _graphics;
	TabContainer _tabs;
	VBoxContainer _game;
	VBoxContainer _packList;
	Label _packStatus;
	Button _installPack;
	FileDialog _packFile;
	/// <summary>The set being built while the tab is open; <see langword="null"/> leaves the store's.</summary>
	List<string> _enabling;
	/// <summary>
	/// Pack ids the user pressed Remove on; they are hidden from the list and only removed from the
	/// store when the dialog closes.
	/// </summary>
	readonly List<string> _removing = new();
	/// <summary>
	/// Set by each OpenSettings; it disables every pack control and makes ApplyPacks write nothing.
	/// </summary>
	bool _fromField;

	/// <summary>The original frame rate, handed to the graphics settings.</summary>
	public int OriginalFrameRate { get; set; } = 60;
	/// <summary>Text below the resolution and framerate pickers; none when empty.</summary>
	public string GraphicsFooterNote { get; set; } =
		"Fullscreen uses the display's native resolution. The fields widen to fill the window; movies and pictures keep their 4:3.";
	/// <summary>Text below the Master volume slider; none when empty.</summary>
	public string VolumeFooterNote { get; set; } = "";
	/// <summary>The rebindable controls, by Godot action name.</summary>
	public string[] ControlActions { get; set; } = {
		"ps_up", "ps_down", "ps_left", "ps_right", "ps_circle", "ps_cross", "ps_triangle", "ps_square",
		"ps_l1", "ps_r1", "ps_l2", "ps_r2", "ps_r3", "ps_start", "ps_select",
	};
	/// <summary>The labels shown for <see cref="ControlActions"/>, in the same order.</summary>
	public string[] ControlLabels { get; set; } = {
		"Up", "Down", "Left", "Right", "○ Circle", "× Cross", "△ Triangle", "□ Square",
		"L1", "R1", "L2", "R2", "R3", "Start", "Select",
	};
	/// <summary>The library's content-pack store; packs are off until this is set.</summary>
	public IContentPackStore PackStore { get; set; }
	/// <summary>
	/// Null until _Ready has run.
	/// </summary>
	public HSlider Volume => _volume;
	/// <summary>The pack set changed; the title's entries should be rebuilt from <see cref="PackStore"/>.</summary>
	public event Action PacksApplied;

	/// <summary>
	/// The public properties are read only here, so they must be set before the node enters the
	/// tree; later changes do not reach the built controls.
	/// </summary>
	public override void _Ready() {
		_audio = GetNode<AudioSettings>("/root/AudioSettings");
		_display = GetNode<DisplaySettings>("/root/DisplaySettings");
		Title = "Settings";
		OkButtonText = "Close";
		Exclusive = true;

		_tabs = new TabContainer { Name = "Tabs", CustomMinimumSize = new Vector2(780, 560) };
		AddChild(_tabs);

		ScrollContainer general = new() { Name = "General", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_tabs.AddChild(general);
		VBoxContainer options = new() { Name = "Options", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		options.AddThemeConstantOverride("separation", 10);
		general.AddChild(options);

		options.AddChild(new Label { Text = "Display and graphics" });
		PackedScene graphics = GD.Load<PackedScene>("res://addons/calnodex/runtime/display/graphics_settings.tscn");
		_graphics = graphics.Instantiate<GraphicsSettings>();
		_graphics.Name = "Graphics";
		_graphics.OriginalFrameRate = OriginalFrameRate;
		options.AddChild(_graphics);
		if (GraphicsFooterNote.Length > 0)
			options.AddChild(new Label { Text = GraphicsFooterNote, AutowrapMode = TextServer.AutowrapMode.WordSmart });
		options.AddChild(new Label { Text = "Characters" });
		_characters = new OptionButton { Name = "Characters" };
		_characters.AddItem("Original");
		_characters.AddItem("Enhanced");
		// Item index 1 is "Enhanced" because it was added second; any other index chooses
		// Original.
		_characters.ItemSelected += value => CharacterQuality.Choose(value == 1, true);
		options.AddChild(_characters);
		options.AddChild(new Label {
			Text = "Enhanced scales the characters' textures up with a pixel-art scaler and draws them "
				+ "smooth, rounds their heads and shades them softly: faces, hair and armour read as lines rather "
				+ "than blocks. Original shows them as on the PlayStation. A render scale above 100% sharpens their "
				+ "outlines further.",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
		});
		options.AddChild(new Label { Text = "Lighting" });
		_lighting = new OptionButton { Name = "Lighting" };
		_lighting.AddItem("Original");
		_lighting.AddItem("Enhanced");
		_lighting.ItemSelected += value => FieldLighting.Choose(value == 1, true);
		options.AddChild(_lighting);
		options.AddChild(new Label {
			Text = "Enhanced makes bright things bloom (torches, burning windows, spells), draws fire and magic "
				+ "brighter (brighter still on an HDR display) and lets them light the characters near them when "
				+ "characters are Enhanced. Original lights the fields as on the PlayStation.",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
		});

		// Empty and hidden until OpenSettings receives game toggles; it sits between lighting and
		// volume on the General tab.
		_game = new VBoxContainer { Name = "Game", Visible = false };
		_game.AddThemeConstantOverride("separation", 10);
		options.AddChild(_game);

		options.AddChild(new Label { Text = "Master volume" });
		// The slider runs 0 to 100 while _audio.Volume is a fraction: a volume of 0.75 shows as
		// 75, and dragging to 40 stores 0.4.
		_volume = new HSlider { MinValue = 0, MaxValue = 100, Step = 1, Value = _audio.Volume * 100.0f,
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		_volume.ValueChanged += value => _audio.Volume = (float)value / 100.0f;
		options.AddChild(_volume);
		if (VolumeFooterNote.Length > 0)
			options.AddChild(new Label { Text = VolumeFooterNote, AutowrapMode = TextServer.AutowrapMode.WordSmart });

		ScrollContainer controls = new() { Name = "Controls", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_tabs.AddChild(controls);
		controls.AddChild(new ControlsSettings {
			SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			Name = "Controls",
			Actions = ControlActions,
			Labels = ControlLabels,
		});

		ScrollContainer packs = new() { Name = "Packs", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
		_tabs.AddChild(packs);
		VBoxContainer packMenu = new() { Name = "Packs", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		packMenu.AddThemeConstantOverride("separation", 10);
		packs.AddChild(packMenu);
		packMenu.AddChild(new Label {
			Text = "Content packs (a translation, say) give game files the game reads in place of your disc's. "
				+ "Your installation is never changed: switch a pack off, or remove it, and the game reads your "
				+ "disc's files again.",
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
		});
		_packList = new VBoxContainer { Name = "List" };
		packMenu.AddChild(_packList);
		_installPack = new Button { Name = "Install", Text = "Install pack…", SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin };
		packMenu.AddChild(_installPack);
		_packStatus = new Label { Name = "Status", AutowrapMode = TextServer.AutowrapMode.WordSmart };
		packMenu.AddChild(_packStatus);
		_packFile = new FileDialog { FileMode = FileDialog.FileModeEnum.OpenFile,
			Access = FileDialog.AccessEnum.Filesystem, Filters = new[] { "*.zip ; Content pack" }, UseNativeDialog = true };
		AddChild(_packFile);
		_installPack.Pressed += () => _packFile.PopupCentered(new Vector2I(900, 600));
		// Does nothing without a store; only the four listed exception types are turned into a
		// status message, and any other propagates. ShowPacks then redraws the list so a newly
		// installed pack appears.
		_packFile.FileSelected += path => {
			if (PackStore == null)
				return;
			try {
				_packStatus.Text = $"Installed pack: {PackStore.InstallPack(path)}. Switch it on to use it.";
			}
			catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException) {
				_packStatus.Text = $"The pack was not installed: {ex.Message}";
			}
			ShowPacks();
		};

		// VisibilityChanged fires on showing as well as hiding, so the work runs only on hide,
		// whether by Close or dismissal. Packs are applied before the preferences are saved.
		VisibilityChanged += () => {
			if (Visible)
				return;
			ApplyPacks();
			_display.SavePreferences();
			_audio.SavePreferences();
			CharacterQuality.Refresh();
		};
	}

	/// <param name="inField">From the pause menu; the content packs are greyed out.</param>
	/// <param name="gameOptions">The game's toggles, shown on the General tab when there are any.</param>
	public void OpenSettings(bool inField, IReadOnlyList<PortableToggleOption> gameOptions = null) {
		// Discards edits staged in an earlier opening; from the pause menu those were never
		// applied.
		_fromField = inField;
		_enabling = null;
		_removing.Clear();
		_packStatus.Text = "";
		ShowPacks();
		// RemoveChild before QueueFree takes the old toggles out of the container at once instead
		// of at the end of the frame.
		foreach (Node child in _game.GetChildren(false)) {
			_game.RemoveChild(child);
			child.QueueFree();
		}
		_game.Visible = gameOptions is { Count: > 0 };
		if (_game.Visible)
			ShowGameOptions(gameOptions);
		// SetValueNoSignal keeps the sync from firing ValueChanged and writing the volume back.
		_volume.SetValueNoSignal(_audio.Volume * 100.0f);
		_characters.Selected = CharacterQuality.Enhanced ? 1 : 0;
		_lighting.Selected = FieldLighting.Enhanced ? 1 : 0;
		_graphics.Refresh();
		// The popup comes first because only a visible control can take focus; the path relies on
		// the node names given in _Ready and a Fullscreen node inside the graphics scene.
		PopupCentered();
		_tabs.CurrentTab = 0;
		GetNode<Control>("Tabs/General/Options/Graphics/Fullscreen").GrabFocus();
	}

	/// <summary>
	/// Rebuilds the pack rows from the store's current set, leaving out staged removals and ticking
	/// each row from the staged list if there is one, else from the store's enabled list.
	/// </summary>
	void ShowPacks() {
		foreach (Node child in _packList.GetChildren(false)) {
			_packList.RemoveChild(child);
			child.QueueFree();
		}
		if (PackStore == null) {
			_installPack.Disabled = true;
			return;
		}
		ContentPackSet set = PackStore.Packs;
		List<string> enabled = _enabling ?? new List<string>(set.Enabled);
		foreach (ContentPackSet.Pack pack in set.Packs) {
			if (_removing.Contains(pack.Id))
				continue;
			HBoxContainer row = new() { Name = pack.Id };
			CheckButton toggle = new() {
				Name = "Enabled", Text = $"{pack.Name} ({pack.Id})", ButtonPressed = enabled.Contains(pack.Id),
				Disabled = _fromField, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
			};
			string id = pack.Id;
			toggle.Toggled += on => {
				// The staged list is copied from the store's enabled list on the first change.
				// Removing and then re-adding moves the id to the end: with [a, b] enabled,
				// switching a off and on gives [b, a], which then differs in order at ApplyPacks.
				_enabling ??= new List<string>(set.Enabled);
				_enabling.Remove(id);
				if (on)
					_enabling.Add(id);
			};
			row.AddChild(toggle);
			Button remove = new() { Name = "Remove", Text = "Remove", Disabled = _fromField };
			// A removal also drops the id from the staged enabled list, and the list is redrawn
			// without it.
			remove.Pressed += () => {
				_removing.Add(id);
				_enabling ??= new List<string>(set.Enabled);
				_enabling.Remove(id);
				ShowPacks();
			};
			row.AddChild(remove);
			_packList.AddChild(row);
		}
		// Also true when the store has no packs at all, since 0 equals 0.
		if (set.Packs.Count == _removing.Count)
			_packList.AddChild(new Label { Text = "No content packs installed." });
		foreach (string error in set.Errors)
			_packList.AddChild(new Label { Text = error, AutowrapMode = TextServer.AutowrapMode.WordSmart });
		if (_fromField)
			_packList.AddChild(new Label { Text = "Packs are switched on and off from the title screen." });
		// Installing is only allowed from the title screen.
		_installPack.Disabled = _fromField;
	}

	/// <summary>
	/// Applies what the Packs tab asked for when the dialog closes. Nothing is written when it was
	/// opened from the pause menu.
	/// </summary>
	void ApplyPacks() {
		// && binds tighter than ||, so this returns when nothing was staged, as well as when there
		// is no store or the dialog was opened from the pause menu.
		if (PackStore == null || _fromField || _enabling == null && _removing.Count == 0)
			return;
		// Removals run before enabling, and EnablePacks is called only when the staged list
		// differs from the store's in content or order.
		foreach (string id in _removing)
			PackStore.RemovePack(id);
		if (_enabling != null && !_enabling.SequenceEqual(PackStore.Packs.Enabled))
			PackStore.EnablePacks(_enabling);
		// Cleared so that a later hide without new edits writes nothing again.
		_enabling = null;
		_removing.Clear();
		PacksApplied?.Invoke();
	}

	/// <summary>
	/// Each toggle gets a name label, a description, a picker whose index 0 is the on label and
	/// index 1 the off label, and a help label below it.
	/// </summary>
	void ShowGameOptions(IReadOnlyList<PortableToggleOption> options) {
		foreach (PortableToggleOption opt in options) {
			_game.AddChild(new Label { Text = opt.Name });
			_game.AddChild(new Label { Text = opt.Description, AutowrapMode = TextServer.AutowrapMode.WordSmart });
			// Spaces in the option name become underscores for the node name.
			OptionButton toggle = new() { Name = opt.Name.Replace(' ', '_') };
			toggle.AddItem(opt.OnLabel);
			toggle.AddItem(opt.OffLabel);
			Label help = new() { AutowrapMode = TextServer.AutowrapMode.WordSmart };
			toggle.Selected = opt.Value ? 0 : 1;
			// Calling Activate once at build time fills the help text, and also calls OnChanged
			// with the option's current value on every opening, before the user picks anything.
			void Activate(long index) { bool enabled = index == 0; opt.OnChanged(enabled); help.Text = enabled ? opt.OnDesc : opt.OffDesc; }
			Activate(toggle.Selected);
			toggle.ItemSelected += Activate;
			_game.AddChild(toggle);
			_game.AddChild(help);
		}
	}
}
