/*
 * Runs a settings dialog, built in code on an overlay canvas, that previews edits on the live game
 * settings until the user saves or leaves. OnEnable loads the controls from the settings object
 * and snapshots it as a baseline. Dropdown and slider handlers write straight into that object and
 * apply language or volume at once. The four integer fields are copied in only through their field
 * callback. Unsaved changes are found by comparing the baseline with a draft of the settings plus
 * the parsed field text, which also enables Save. Leaving without committing restores the baseline
 * in OnDisable.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using Assets.Scripts.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
	public class SettingsControllerScript : MonoBehaviour
	{
		/// <summary>
		/// Order of this array defines the sign-mode dropdown positions: index 0 is AllIntegers, 1
		/// NonNegative, 2 PositiveOnly. The refresh, sync and change handlers all map between mode
		/// and index through it, so reordering it changes which option selects which mode.
		/// </summary>
		private static readonly NumberSignMode[] NumberSignModes =
		{
			NumberSignMode.AllIntegers,
			NumberSignMode.NonNegative,
			NumberSignMode.PositiveOnly
		};

		/// <summary>
		/// GameObject name given to the panel root that holds the whole dialog.
		/// </summary>
		private const string ContentRootName = "VirtualScreenSettingsContent";

		/// <summary>
		/// Set only by Init; most methods return early when it or its settings object is null, but
		/// BuildUiIfNeeded dereferences it without a check.
		/// </summary>
		private DispatcherScript disp;
		private Canvas canvas;
		private RectTransform contentRoot;
		private RectTransform scrollContent;

		private TextMeshProUGUI titleLabel;
		private TextMeshProUGUI languageLabel;
		private TMP_Dropdown languageDropdown;
		private RectTransform languageDropdownTemplateRt;

		private TextMeshProUGUI backgroundMusicVolumeLabel;
		private Slider backgroundMusicVolumeSlider;
		private TextMeshProUGUI backgroundMusicVolumeValueLabel;

		private TextMeshProUGUI soundEffectsVolumeLabel;
		private Slider soundEffectsVolumeSlider;
		private TextMeshProUGUI soundEffectsVolumeValueLabel;

		private TextMeshProUGUI gameLevelLabel;
		private TMP_Dropdown gameLevelDropdown;
		private RectTransform gameLevelDropdownTemplateRt;

		private TextMeshProUGUI minSourceValueLabel;
		private TMP_InputField minSourceValueInput;
		private TextMeshProUGUI maxSourceValueLabel;
		private TMP_InputField maxSourceValueInput;

		private TextMeshProUGUI numberSignModeLabel;
		private TMP_Dropdown numberSignModeDropdown;
		private RectTransform numberSignModeDropdownTemplateRt;

		private TextMeshProUGUI numberRepresentationLabel;
		private TMP_Dropdown numberRepresentationDropdown;
		private RectTransform numberRepresentationDropdownTemplateRt;

		private TextMeshProUGUI highlightDisabledCellsLabel;
		private TMP_Dropdown highlightDisabledCellsDropdown;
		private RectTransform highlightDisabledCellsDropdownTemplateRt;

		private TextMeshProUGUI baselessCellsLabel;
		private TMP_Dropdown baselessCellsDropdown;
		private RectTransform baselessCellsDropdownTemplateRt;

		private TextMeshProUGUI contradictingCellsLabel;
		private TMP_Dropdown contradictingCellsDropdown;
		private RectTransform contradictingCellsDropdownTemplateRt;

		private TextMeshProUGUI shareFormatLabel;
		private TMP_Dropdown shareFormatDropdown;
		private RectTransform shareFormatDropdownTemplateRt;

		private TextMeshProUGUI minTargetValueLabel;
		private TMP_InputField minTargetValueInput;
		private TextMeshProUGUI maxTargetValueLabel;
		private TMP_InputField maxTargetValueInput;

		private Button resetButton;
		private Button saveButton;
		private Button cancelButton;

		/// <summary>
		/// Set once by BuildUiIfNeeded; it makes later builds no-ops and lets RefreshTheme run.
		/// </summary>
		private bool uiBuilt;
		/// <summary>
		/// While true, the dropdown change handlers return at once, so option rebuilds and
		/// programmatic selection cannot write into the settings.
		/// </summary>
		private bool suppressDropdownCallback;
		/// <summary>
		/// While true, the slider handlers, the integer-field callback and the live text listener
		/// ignore changes; SyncUiFromGameSettings holds it for the whole reload.
		/// </summary>
		private bool suppressUiCallback;
		/// <summary>
		/// Read by OnDisable: false means the dialog closed without saving and the baseline must be
		/// restored. LeaveToGame sets it before deactivating objects, and OnEnable and OnDisable
		/// reset it.
		/// </summary>
		private bool commitOnClose;
		/// <summary>
		/// Screen size seen at the last layout pass; Update compares against it to relayout only
		/// when the size changes.
		/// </summary>
		private int lastScreenWidth;
		private int lastScreenHeight;
		private DialogLayoutMetrics dialogMetrics;
		private ArConDialogInputScope inputScope;
		/// <summary>
		/// Snapshot of the settings taken when the dialog opens, after any coercion. It is null
		/// when no settings object exists, and then nothing counts as an unsaved change.
		/// </summary>
		private GameSettingsPlayerPrefs baselinePrefs;

		/// <summary>
		/// Must run before the UI is built, because BuildUiIfNeeded reads the dispatcher's settings
		/// to compute layout metrics. It subscribes to the static theme event, which OnDestroy
		/// removes so the event holds no reference to a destroyed component.
		/// </summary>
		public void Init(DispatcherScript disp)
		{
			this.disp = disp;
			ArConUiStyleProvider.ThemeChanged += OnThemeChanged;
			BuildUiIfNeeded();
		}

		private void OnDestroy()
		{
			ArConUiStyleProvider.ThemeChanged -= OnThemeChanged;
		}

		private void OnThemeChanged()
		{
			RefreshTheme();
		}

		/// <summary>
		/// Redraws all UI colours after a <see cref="ArConUiStyleProvider.ThemeChanged"/> event.
		/// </summary>
		public void RefreshTheme()
		{
			// Before the build the controls do not exist, so a theme event arriving early is
			// ignored and the colours are set later by the build path.
			if (!uiBuilt || contentRoot == null)
				return;

			ArConUgUiStyles.ApplyPanelBackground(contentRoot.GetComponent<Image>());
			ArConUgUiStyles.ApplyTitleLabel(titleLabel);
			ArConUgUiStyles.ApplyBodyLabel(languageLabel);
			ArConUgUiStyles.ApplyBodyLabel(backgroundMusicVolumeLabel);
			ArConUgUiStyles.ApplyBodyLabel(soundEffectsVolumeLabel);
			ArConUgUiStyles.ApplyBodyLabel(gameLevelLabel);
			ArConUgUiStyles.ApplyBodyLabel(minSourceValueLabel);
			ArConUgUiStyles.ApplyBodyLabel(maxSourceValueLabel);
			ArConUgUiStyles.ApplyBodyLabel(numberSignModeLabel);
			ArConUgUiStyles.ApplyBodyLabel(numberRepresentationLabel);
			ArConUgUiStyles.ApplyBodyLabel(highlightDisabledCellsLabel);
			ArConUgUiStyles.ApplyBodyLabel(baselessCellsLabel);
			ArConUgUiStyles.ApplyBodyLabel(contradictingCellsLabel);
			ArConUgUiStyles.ApplyBodyLabel(minTargetValueLabel);
			ArConUgUiStyles.ApplyBodyLabel(maxTargetValueLabel);
			ArConUgUiStyles.ApplyBodyLabel(shareFormatLabel);
			if (resetButton != null)
				MobileUiFontScale.ApplyMenuActionButton(resetButton, dialogMetrics);
			if (saveButton != null)
				MobileUiFontScale.ApplyMenuActionButton(saveButton, dialogMetrics);
			if (cancelButton != null)
				MobileUiFontScale.ApplyMenuActionButton(cancelButton, dialogMetrics);
			ArConUgUiStyles.ApplyDropdown(languageDropdown);
			ArConUgUiStyles.ApplyDropdown(gameLevelDropdown);
			ArConUgUiStyles.ApplyDropdown(numberSignModeDropdown);
			ArConUgUiStyles.ApplyDropdown(numberRepresentationDropdown);
			ArConUgUiStyles.ApplyDropdown(highlightDisabledCellsDropdown);
			ArConUgUiStyles.ApplyDropdown(baselessCellsDropdown);
			ArConUgUiStyles.ApplyDropdown(contradictingCellsDropdown);
			ArConUgUiStyles.ApplyDropdown(shareFormatDropdown);
			ArConUgUiStyles.ApplyInputField(minSourceValueInput);
			ArConUgUiStyles.ApplyInputField(maxSourceValueInput);
			ArConUgUiStyles.ApplyInputField(minTargetValueInput);
			ArConUgUiStyles.ApplyInputField(maxTargetValueInput);
		}

		/// <summary>
		/// Order matters: the UI is loaded from settings, which may coerce the number
		/// representation, before the baseline is captured. Capturing first would make that
		/// coercion look like an unsaved edit. The save button state is computed only after the
		/// baseline exists.
		/// </summary>
		public void OnEnable()
		{
			// Null-conditional calls let this run even if Init has not yet supplied the dispatcher
			// or audio component.
			disp?.GameAudioSCR?.StopSfx();
			commitOnClose = false;
			BuildUiIfNeeded();
			SyncUiFromGameSettings();
			CaptureBaseline();
			RefreshSaveButtonState();
			ApplyLocalizedLabels();
			ApplyVirtualScreenLayout();
			inputScope?.Activate();
		}

		/// <summary>
		/// Any close that did not go through a committed save, including cancel, BackToGame or the
		/// object simply being deactivated, rolls the previewed edits back to the baseline here.
		/// </summary>
		private void OnDisable()
		{
			if (!commitOnClose)
				DiscardUnsavedChanges();
			commitOnClose = false;
			inputScope?.Deactivate();
		}

		private void Update()
		{
			// Cheap per-frame check; the full layout and dropdown rebuild run only on a resolution
			// or orientation change.
			if (Screen.width == lastScreenWidth && Screen.height == lastScreenHeight)
				return;
			ApplyVirtualScreenLayout();
		}

		/// <summary>
		/// Safe to call before the UI exists because every control is null-checked. Finally it
		/// rebuilds all dropdown option texts, since those are localized too.
		/// </summary>
		public void ApplyLocalizedLabels()
		{
			if (titleLabel != null)
				titleLabel.text = HexLocalization.Get("settings.title");
			if (languageLabel != null)
				languageLabel.text = HexLocalization.Get("settings.language");
			if (backgroundMusicVolumeLabel != null)
				backgroundMusicVolumeLabel.text = HexLocalization.Get("settings.background_music_volume");
			if (soundEffectsVolumeLabel != null)
				soundEffectsVolumeLabel.text = HexLocalization.Get("settings.sound_effects_volume");
			if (gameLevelLabel != null)
				gameLevelLabel.text = HexLocalization.Get("settings.game_level");
			if (minSourceValueLabel != null)
				minSourceValueLabel.text = HexLocalization.Get("settings.min_source_value");
			if (maxSourceValueLabel != null)
				maxSourceValueLabel.text = HexLocalization.Get("settings.max_source_value");
			if (numberSignModeLabel != null)
				numberSignModeLabel.text = HexLocalization.Get("settings.number_sign_mode");
			if (numberRepresentationLabel != null)
				numberRepresentationLabel.text = HexLocalization.Get("settings.number_representation");
			if (highlightDisabledCellsLabel != null)
				highlightDisabledCellsLabel.text = HexLocalization.Get("settings.highlight_disabled_cells");
			if (baselessCellsLabel != null)
				baselessCellsLabel.text = HexLocalization.Get("settings.baseless_cells");
			if (contradictingCellsLabel != null)
				contradictingCellsLabel.text = HexLocalization.Get("settings.contradicting_cells");
			if (shareFormatLabel != null)
				shareFormatLabel.text = HexLocalization.Get("settings.share_format");
			if (minTargetValueLabel != null)
				minTargetValueLabel.text = HexLocalization.Get("settings.min_target_value");
			if (maxTargetValueLabel != null)
				maxTargetValueLabel.text = HexLocalization.Get("settings.max_target_value");
			if (resetButton != null)
				ArConUgUiDialogScaffold.SetButtonLabel(resetButton, HexLocalization.Get("settings.reset_defaults"));
			if (saveButton != null)
				ArConUgUiDialogScaffold.SetButtonLabel(saveButton, HexLocalization.Get("settings.save_changes"));
			if (cancelButton != null)
				ArConUgUiDialogScaffold.SetButtonLabel(cancelButton, HexLocalization.Get("settings.cancel"));

			RefreshDropdownOptionLabels();
		}

		public void BackToGame()
		{
			CancelChanges();
		}

		/// <summary>
		/// With no dispatcher there is nowhere to return to, so the dialog stays open and nothing
		/// is discarded.
		/// </summary>
		public void CancelChanges()
		{
			if (disp == null)
				return;
			LeaveToGame(committed: false);
		}

		/// <summary>
		/// Returns without closing when nothing differs from the baseline. The draft is copied into
		/// settings before the save call so that the integer fields typed but not yet committed are
		/// persisted too.
		/// </summary>
		public void SaveChanges()
		{
			if (disp?.MyUserConf?.MyGameSettings == null)
				return;
			if (!HasUnsavedChanges())
				return;

			ApplyDraftFromUiToSettings();
			disp.MyUserConf.SaveGameSettings();
			ApplySavedSettingsSideEffects();
			LeaveToGame(committed: true);
		}

		/// <summary>
		/// commitOnClose is set first because the SetActive(false) calls below synchronously
		/// disable components. When this component is among them, OnDisable runs at that point and
		/// decides from the flag whether to restore the baseline.
		/// </summary>
		private void LeaveToGame(bool committed)
		{
			commitOnClose = committed;

			// Any open user-games panel on the menu is closed before switching away.
			disp.MenuControllerSCR?.userGamesPanel?.ClosePanel();

			disp.GameControllerGO.SetActive(true);
			disp.SettingsControllerGO.SetActive(false);
			disp.MenuControllerGO.SetActive(false);
			disp.LoginProfileControllerGO.SetActive(false);

			// These refreshes run after the SetActive calls. On cancel the baseline has therefore
			// already been restored by OnDisable if this component was disabled, so the game
			// fields read the restored values.
			disp.GameControllerSCR?.RefreshChoiceFieldFromSettings();
			disp.GameControllerSCR?.RefreshPlayFieldFromSettings();
			disp.MenuControllerSCR?.arrangeButtons();
		}

		/// <summary>
		/// With no settings object the baseline is cleared, which makes HasUnsavedChanges return
		/// false and DiscardUnsavedChanges do nothing.
		/// </summary>
		private void CaptureBaseline()
		{
			if (disp?.MyUserConf?.MyGameSettings == null)
			{
				baselinePrefs = null;
				return;
			}

			baselinePrefs = GameSettingsPlayerPrefs.FromGameSettings(disp.MyUserConf.MyGameSettings);
		}

		private void DiscardUnsavedChanges()
		{
			if (baselinePrefs == null || disp?.MyUserConf?.MyGameSettings == null)
				return;

			// Skips the restore and the re-application of language, theme and audio when the user
			// changed nothing.
			if (!HasUnsavedChanges())
				return;

			// Dropdown and slider changes were written straight into the settings object for
			// preview, so cancelling has to copy the whole baseline back and then re-apply the
			// language, theme and volumes that were previewed.
			baselinePrefs.ApplyTo(disp.MyUserConf.MyGameSettings);
			disp.ApplyLanguage(disp.MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
			ArConUiStyleProvider.ApplyFromGameSettings(disp.MyUserConf.MyGameSettings);
			ArConUiStyleProvider.ApplyAndRefresh();
			disp.GameAudioSCR?.ApplyVolumes(
				disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
				disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
		}

		/// <summary>
		/// The draft includes previewed dropdown and slider values already in the settings object
		/// plus the current field text. Because of that, a typed but uncommitted number still
		/// counts as a change.
		/// </summary>
		private bool HasUnsavedChanges()
		{
			if (baselinePrefs == null)
				return false;

			return !baselinePrefs.Matches(CaptureDraftFromUi());
		}

		/// <summary>
		/// Built from a fresh copy of the settings so that it never mutates them. Each integer
		/// field falls back to the settings value when its text is empty or not a number. For
		/// example, text "abc" in the min-source field keeps the stored minimum.
		/// </summary>
		private GameSettingsPlayerPrefs CaptureDraftFromUi()
		{
			GameSettingsPlayerPrefs d = disp?.MyUserConf?.MyGameSettings != null
				? GameSettingsPlayerPrefs.FromGameSettings(disp.MyUserConf.MyGameSettings)
				: new GameSettingsPlayerPrefs();
			d.MinSourceValue = ParseInputInt(minSourceValueInput, d.MinSourceValue);
			d.MaxSourceValue = ParseInputInt(maxSourceValueInput, d.MaxSourceValue);
			d.MinTargetValue = ParseInputInt(minTargetValueInput, d.MinTargetValue);
			d.MaxTargetValue = ParseInputInt(maxTargetValueInput, d.MaxTargetValue);
			return d;
		}

		/// <summary>
		/// Writes the four integer fields into the live settings. An unparseable field leaves its
		/// stored value unchanged.
		/// </summary>
		private void ApplyDraftFromUiToSettings()
		{
			if (disp?.MyUserConf?.MyGameSettings == null)
				return;

			GameSettings g = disp.MyUserConf.MyGameSettings;
			g.MinSourceValue = ParseInputInt(minSourceValueInput, g.MinSourceValue);
			g.MaxSourceValue = ParseInputInt(maxSourceValueInput, g.MaxSourceValue);
			g.MinTargetValue = ParseInputInt(minTargetValueInput, g.MinTargetValue);
			g.MaxTargetValue = ParseInputInt(maxTargetValueInput, g.MaxTargetValue);
		}

		/// <summary>
		/// Same language, theme and volume re-application as the cancel path, but from the values
		/// just saved.
		/// </summary>
		private void ApplySavedSettingsSideEffects()
		{
			if (disp?.MyUserConf?.MyGameSettings == null)
				return;

			disp.ApplyLanguage(disp.MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
			ArConUiStyleProvider.ApplyFromGameSettings(disp.MyUserConf.MyGameSettings);
			ArConUiStyleProvider.ApplyAndRefresh();
			disp.GameAudioSCR?.ApplyVolumes(
				disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
				disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
		}

		/// <summary>
		/// Save is enabled exactly when the draft differs from the baseline. Reverting an edit by
		/// hand therefore disables it again.
		/// </summary>
		private void RefreshSaveButtonState()
		{
			if (saveButton == null)
				return;
			saveButton.interactable = HasUnsavedChanges();
		}

		/// <summary>
		/// Single hook that every edit handler calls after changing a value; today it only
		/// re-evaluates the Save button.
		/// </summary>
		private void MarkSettingsEdited()
		{
			RefreshSaveButtonState();
		}

		/// <summary>
		/// Creates every control once under a scroll area in the panel root. Each control is
		/// registered with the input scope, whose cancel action runs CancelChanges. Dropdown
		/// options are filled only after uiBuilt is set, and labels start empty until
		/// ApplyLocalizedLabels runs.
		/// </summary>
		private void BuildUiIfNeeded()
		{
			if (uiBuilt)
				return;

			ArConUgUiDialogScaffold.EnsureOverlayCanvas(this, 100);
			canvas = GetComponent<Canvas>();
			// Requires disp and its settings to be set; this reads the minimal Y/X ratio to size
			// the dialog.
			dialogMetrics = DialogLayoutMetrics.Compute(disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent);

			contentRoot = ArConUgUiDialogScaffold.CreatePanelRoot(canvas.transform, ContentRootName);
			inputScope = ArConUgUiDialogScaffold.EnsureInputScope(contentRoot);
			inputScope.SetCancelAction(CancelChanges);

			ArConUgUiDialogScaffold.ScrollAreaResult scroll =
				ArConUgUiDialogScaffold.CreateScrollArea(
					contentRoot,
					dialogMetrics,
					"SettingsScroll",
					enableVerticalScroll: true,
					inputScope: inputScope);
			scrollContent = scroll.Content;

			titleLabel = ArConUgUiDialogScaffold.CreateTitle(scrollContent, "Title", "", dialogMetrics);

			languageLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "LanguageLabel", "", dialogMetrics);
			languageDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "LanguageDropdown", dialogMetrics, OnLanguageDropdownChanged, out languageDropdownTemplateRt, inputScope);

			(backgroundMusicVolumeLabel, backgroundMusicVolumeSlider, backgroundMusicVolumeValueLabel) =
				ArConUgUiDialogScaffold.CreatePercentSlider(scrollContent, "BackgroundMusicVolume", dialogMetrics,
					OnBackgroundMusicVolumeChanged, inputScope);

			(soundEffectsVolumeLabel, soundEffectsVolumeSlider, soundEffectsVolumeValueLabel) =
				ArConUgUiDialogScaffold.CreatePercentSlider(scrollContent, "SoundEffectsVolume", dialogMetrics,
					OnSoundEffectsVolumeChanged, inputScope);
			gameLevelLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "GameLevelLabel", "", dialogMetrics);
			gameLevelDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "GameLevelDropdown", dialogMetrics, OnGameLevelDropdownChanged, out gameLevelDropdownTemplateRt, inputScope);

			numberSignModeLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "NumberSignModeLabel", "", dialogMetrics);
			numberSignModeDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "NumberSignModeDropdown", dialogMetrics, OnNumberSignModeDropdownChanged, out numberSignModeDropdownTemplateRt, inputScope);

			numberRepresentationLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "NumberRepresentationLabel", "", dialogMetrics);
			numberRepresentationDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "NumberRepresentationDropdown", dialogMetrics, OnNumberRepresentationDropdownChanged, out numberRepresentationDropdownTemplateRt, inputScope);

			highlightDisabledCellsLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "HighlightDisabledCellsLabel", "", dialogMetrics);
			highlightDisabledCellsDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "HighlightDisabledCellsDropdown", dialogMetrics, OnHighlightDisabledCellsDropdownChanged, out highlightDisabledCellsDropdownTemplateRt, inputScope);

			baselessCellsLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "BaselessCellsLabel", "", dialogMetrics);
			baselessCellsDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "BaselessCellsDropdown", dialogMetrics, OnBaselessCellsDropdownChanged, out baselessCellsDropdownTemplateRt, inputScope);

			contradictingCellsLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "ContradictingCellsLabel", "", dialogMetrics);
			contradictingCellsDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "ContradictingCellsDropdown", dialogMetrics, OnContradictingCellsDropdownChanged, out contradictingCellsDropdownTemplateRt, inputScope);

			shareFormatLabel = ArConUgUiDialogScaffold.CreateDimLabel(scrollContent, "ShareFormatLabel", "", dialogMetrics);
			shareFormatDropdown = ArConUgUiDialogScaffold.CreateDropdown(
				scrollContent, "ShareFormatDropdown", dialogMetrics, OnShareFormatDropdownChanged, out shareFormatDropdownTemplateRt, inputScope);

			(minSourceValueLabel, minSourceValueInput) =
				ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MinSourceValue", dialogMetrics,
					_ => OnIntegerFieldEnded(), inputScope);
			(maxSourceValueLabel, maxSourceValueInput) =
				ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MaxSourceValue", dialogMetrics,
					_ => OnIntegerFieldEnded(), inputScope);
			(minTargetValueLabel, minTargetValueInput) =
				ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MinTargetValue", dialogMetrics,
					_ => OnIntegerFieldEnded(), inputScope);
			(maxTargetValueLabel, maxTargetValueInput) =
				ArConUgUiDialogScaffold.CreateIntegerField(scrollContent, "MaxTargetValue", dialogMetrics,
					_ => OnIntegerFieldEnded(), inputScope);

			// The field callbacks above commit values into settings. These listeners additionally
			// update the Save button on every keystroke without touching the settings.
			WireIntegerFieldLiveDirty(minSourceValueInput);
			WireIntegerFieldLiveDirty(maxSourceValueInput);
			WireIntegerFieldLiveDirty(minTargetValueInput);
			WireIntegerFieldLiveDirty(maxTargetValueInput);
			resetButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "ResetButton", ResetToDefaults, dialogMetrics, inputScope);
			saveButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "SaveButton", SaveChanges, dialogMetrics, inputScope);
			cancelButton = ArConUgUiDialogScaffold.CreateActionButton(scrollContent, "CancelButton", CancelChanges, dialogMetrics, inputScope);
			// Keyboard or controller focus starts on the language dropdown when the scope is
			// activated.
			inputScope.SetFirstFocus(languageDropdown);

			uiBuilt = true;
			RefreshDropdownOptionLabels();
			ApplyVirtualScreenLayout();
		}

		/// <summary>
		/// Marks the settings as changed as soon as the text of a number field changes.
		/// Cancel or closing discards the change; Save keeps it.
		/// </summary>
		private void WireIntegerFieldLiveDirty(TMP_InputField field)
		{
			// No-op for a field that was not created.
			if (field == null)
				return;
			field.onValueChanged.AddListener(_ =>
			{
				// Text set by SetInputInt during a sync is ignored here, so reloading the dialog
				// does not count as an edit.
				if (suppressUiCallback)
					return;
				MarkSettingsEdited();
			});
		}

		/// <summary>
		/// Rebuilds every dropdown's options, for example after a language change or a relayout.
		/// Each refresh also reapplies its layout with the current metrics.
		/// </summary>
		private void RefreshDropdownOptionLabels()
		{
			RefreshLanguageDropdown();
			RefreshGameLevelDropdown();
			RefreshNumberSignModeDropdown();
			RefreshNumberRepresentationDropdown();
			RefreshHighlightDisabledCellsDropdown();
			RefreshBaselessCellsDropdown();
			RefreshContradictingCellsDropdown();
			RefreshShareFormatDropdown();
		}

		/// <summary>
		/// The visible options depend on the current sign mode, so the selection is looked up in
		/// the settings rather than kept from the dropdown's old index. A representation not in the
		/// visible list shows the first option instead.
		/// </summary>
		private void RefreshNumberRepresentationDropdown()
		{
			if (numberRepresentationDropdown == null)
				return;

			IReadOnlyList<NumberRepresentationPreference> visible = VisibleNumberRepresentationPreferences();
			ArConUgUiDialogScaffold.ApplyDropdownLayout(
				numberRepresentationDropdown, numberRepresentationDropdownTemplateRt, visible.Count, dialogMetrics);

			// Falls back to the enum default when there is no settings object.
			NumberRepresentationPreference selected = disp?.MyUserConf?.MyGameSettings?.NumberRepresentation ?? default(NumberRepresentationPreference);
			suppressDropdownCallback = true;
			numberRepresentationDropdown.options.Clear();
			foreach (NumberRepresentationPreference pref in visible)
				numberRepresentationDropdown.options.Add(new TMP_Dropdown.OptionData(GetNumberRepresentationLabel(pref)));

			int index = IndexOfPreference(visible, selected);
			if (index < 0)
				index = 0;
			numberRepresentationDropdown.SetValueWithoutNotify(index);
			numberRepresentationDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		private IReadOnlyList<NumberRepresentationPreference> VisibleNumberRepresentationPreferences()
		{
			// The enum default is used when settings are missing.
			NumberSignMode mode = disp?.MyUserConf?.MyGameSettings?.NumberSignMode ?? default(NumberSignMode);
			return GameSettings.PreferencesForSignMode(mode);
		}

		/// <summary>
		/// Linear search by equality. It returns -1 when the preference is not offered for the
		/// current sign mode, and every caller then falls back to index 0.
		/// </summary>
		private static int IndexOfPreference(IReadOnlyList<NumberRepresentationPreference> prefs, NumberRepresentationPreference selected)
		{
			for (int i = 0; i < prefs.Count; i++)
			{
				if (prefs[i] == selected)
					return i;
			}
			return -1;
		}

		private static string GetNumberRepresentationLabel(NumberRepresentationPreference pref)
		{
			// The code is lowercased before being appended to the key prefix, so the key suffix is
			// always lowercase whatever case the code uses.
			string code = GameSettings.NumberRepresentationCodeOf(pref);
			return HexLocalization.Get("settings.number_representation." + code.ToLowerInvariant());
		}

		/// <summary>
		/// The two labels are added in a fixed order. That order must match
		/// ShareFormatDropdownHelper.Formats, because both the selection here and the change
		/// handler map positions through that helper.
		/// </summary>
		private void RefreshShareFormatDropdown()
		{
			if (shareFormatDropdown == null)
				return;

			ArConUgUiDialogScaffold.ApplyDropdownLayout(
				shareFormatDropdown,
				shareFormatDropdownTemplateRt,
				ShareFormatDropdownHelper.Formats.Length,
				dialogMetrics);

			GameShareFormat selected = disp?.MyUserConf?.MyGameSettings?.ShareFormat ?? default(GameShareFormat);
			int index = ShareFormatDropdownHelper.IndexOf(selected);

			suppressDropdownCallback = true;
			shareFormatDropdown.ClearOptions();
			shareFormatDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.share_format.classic")));
			shareFormatDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.share_format.base64_url")));
			shareFormatDropdown.SetValueWithoutNotify(index);
			shareFormatDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Keeps the dropdown's current index rather than reading the settings. A language picked
		/// in this session stays selected when the option texts are rebuilt in that language. An
		/// index outside the option list resets to 0.
		/// </summary>
		private void RefreshLanguageDropdown()
		{
			if (languageDropdown == null)
				return;

			ArConUgUiDialogScaffold.ApplyDropdownLayout(
				languageDropdown,
				languageDropdownTemplateRt,
				GameSettings.SupportedLanguageCodes.Length,
				dialogMetrics);

			int index = languageDropdown.value;
			suppressDropdownCallback = true;
			languageDropdown.options.Clear();
			foreach (string code in GameSettings.SupportedLanguageCodes)
				languageDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.lang." + code)));
			if (index < 0 || index >= languageDropdown.options.Count)
				index = 0;
			languageDropdown.SetValueWithoutNotify(index);
			languageDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Options run from MinGameLevel to MaxGameLevel, and position i holds level MinGameLevel +
		/// i. The layout is sized with MaxGameLevel options, and the previous index is kept across
		/// the rebuild.
		/// </summary>
		private void RefreshGameLevelDropdown()
		{
			if (gameLevelDropdown == null)
				return;

			const int optionCount = GameSettings.MaxGameLevel;
			ArConUgUiDialogScaffold.ApplyDropdownLayout(gameLevelDropdown, gameLevelDropdownTemplateRt, optionCount, dialogMetrics);

			int index = gameLevelDropdown.value;
			suppressDropdownCallback = true;
			gameLevelDropdown.options.Clear();
			for (int i = GameSettings.MinGameLevel; i <= GameSettings.MaxGameLevel; i++)
				gameLevelDropdown.options.Add(new TMP_Dropdown.OptionData(i.ToString()));
			if (index < 0 || index >= gameLevelDropdown.options.Count)
				index = 0;
			gameLevelDropdown.SetValueWithoutNotify(index);
			gameLevelDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Option texts follow the NumberSignModes order. The previous index is kept, so only the
		/// texts change on a rebuild.
		/// </summary>
		private void RefreshNumberSignModeDropdown()
		{
			if (numberSignModeDropdown == null)
				return;

			ArConUgUiDialogScaffold.ApplyDropdownLayout(
				numberSignModeDropdown, numberSignModeDropdownTemplateRt, NumberSignModes.Length, dialogMetrics);

			int index = numberSignModeDropdown.value;
			suppressDropdownCallback = true;
			numberSignModeDropdown.options.Clear();
			foreach (NumberSignMode mode in NumberSignModes)
				numberSignModeDropdown.options.Add(new TMP_Dropdown.OptionData(GetNumberSignModeLabel(mode)));
			if (index < 0 || index >= numberSignModeDropdown.options.Count)
				index = 0;
			numberSignModeDropdown.SetValueWithoutNotify(index);
			numberSignModeDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// The default branch covers AllIntegers and any value not listed.
		/// </summary>
		private static string GetNumberSignModeLabel(NumberSignMode mode)
		{
			switch (mode)
			{
				case NumberSignMode.NonNegative:
					return HexLocalization.Get("settings.number_sign.non_negative");
				case NumberSignMode.PositiveOnly:
					return HexLocalization.Get("settings.number_sign.positive_only");
				default:
					return HexLocalization.Get("settings.number_sign.all_integers");
			}
		}

		/// <summary>
		/// Coercion runs first so that the stored number representation is one of the options
		/// visible for the sign mode. Without it, the sync below would fall back to index 0 and
		/// show a value different from the stored one.
		/// </summary>
		private void SyncUiFromGameSettings()
		{
			if (disp?.MyUserConf?.MyGameSettings == null)
				return;

			GameSettings g = disp.MyUserConf.MyGameSettings;
			g.CoerceNumberRepresentationForSignMode();

			suppressUiCallback = true;
			SyncDropdownToCurrentLanguage();
			SyncDropdownToCurrentGameLevel(g.CurrentGameLevel);
			SyncDropdownToCurrentNumberSignMode(g.NumberSignMode);
			SyncDropdownToCurrentNumberRepresentation(g.NumberRepresentation);
			SyncDropdownToCurrentHighlightDisabledCells(g.HighlightDisabledCells);
			SyncDropdownToCurrentBaselessCells(g.BaselessCellTreatment);
			SyncDropdownToCurrentContradictingCells(g.ContradictingCellTreatment);
			SyncDropdownToCurrentShareFormat(g.ShareFormat);

			SetInputInt(minSourceValueInput, g.MinSourceValue);
			SetInputInt(maxSourceValueInput, g.MaxSourceValue);
			SetInputInt(minTargetValueInput, g.MinTargetValue);
			SetInputInt(maxTargetValueInput, g.MaxTargetValue);
			SetSliderPercent(backgroundMusicVolumeSlider, backgroundMusicVolumeValueLabel, g.BackgroundMusicVolumePercent);
			SetSliderPercent(soundEffectsVolumeSlider, soundEffectsVolumeValueLabel, g.SoundEffectsVolumePercent);
			suppressUiCallback = false;
		}

		/// <summary>
		/// The value is clamped to 0..100 for both the slider and its text. For example, a stored
		/// 130 shows the slider at the top and the text "100%".
		/// </summary>
		private static void SetSliderPercent(Slider slider, TextMeshProUGUI valueLabel, int percent)
		{
			if (slider != null)
				slider.SetValueWithoutNotify(Mathf.Clamp(percent, 0, 100));
			if (valueLabel != null)
				valueLabel.text = string.Format("{0}%", Mathf.Clamp(percent, 0, 100));
		}

		/// <summary>
		/// Rounds the slider value and clamps it, so 42.6 becomes 43. The value is written into
		/// settings and applied to audio at once as a preview, with the other channel passed
		/// unchanged.
		/// </summary>
		private void OnBackgroundMusicVolumeChanged(float value)
		{
			if (suppressUiCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;

			int p = Mathf.Clamp(Mathf.RoundToInt(value), 0, 100);
			disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent = p;
			if (backgroundMusicVolumeValueLabel != null)
				backgroundMusicVolumeValueLabel.text = string.Format("{0}%", p);
			disp.GameAudioSCR?.ApplyVolumes(p, disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
			MarkSettingsEdited();
		}

		/// <summary>
		/// Mirror of the music handler; here the music volume is the one passed unchanged.
		/// </summary>
		private void OnSoundEffectsVolumeChanged(float value)
		{
			if (suppressUiCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;

			int p = Mathf.Clamp(Mathf.RoundToInt(value), 0, 100);
			disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent = p;
			if (soundEffectsVolumeValueLabel != null)
				soundEffectsVolumeValueLabel.text = string.Format("{0}%", p);
			disp.GameAudioSCR?.ApplyVolumes(disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent, p);
			MarkSettingsEdited();
		}

		/// <summary>
		/// An unknown or missing language code selects the first supported language.
		/// </summary>
		private void SyncDropdownToCurrentLanguage()
		{
			if (languageDropdown == null || disp?.MyUserConf?.MyGameSettings == null)
				return;

			string code = disp.MyUserConf.MyGameSettings.LanguageCode;
			int index = Array.IndexOf(GameSettings.SupportedLanguageCodes, code);
			if (index < 0)
				index = 0;

			suppressDropdownCallback = true;
			languageDropdown.SetValueWithoutNotify(index);
			languageDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Levels map to zero-based positions clamped to 0..9. For example, level 3 selects index
		/// 2, level 0 selects 0 and level 15 selects 9.
		/// </summary>
		private void SyncDropdownToCurrentGameLevel(int level)
		{
			if (gameLevelDropdown == null)
				return;

			int index = Mathf.Clamp(level - 1, 0, 9);
			suppressDropdownCallback = true;
			gameLevelDropdown.SetValueWithoutNotify(index);
			gameLevelDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		private void SyncDropdownToCurrentNumberSignMode(NumberSignMode mode)
		{
			if (numberSignModeDropdown == null)
				return;

			int index = Array.IndexOf(NumberSignModes, mode);
			if (index < 0)
				index = 0;
			suppressDropdownCallback = true;
			numberSignModeDropdown.SetValueWithoutNotify(index);
			numberSignModeDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Resolves the index against the options visible for the current sign mode, falling back
		/// to the first one.
		/// </summary>
		private void SyncDropdownToCurrentNumberRepresentation(NumberRepresentationPreference pref)
		{
			if (numberRepresentationDropdown == null)
				return;

			var visible = VisibleNumberRepresentationPreferences();
			int index = IndexOfPreference(visible, pref);
			if (index < 0)
				index = 0;
			suppressDropdownCallback = true;
			numberRepresentationDropdown.SetValueWithoutNotify(index);
			numberRepresentationDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Position comes from ShareFormatDropdownHelper.IndexOf, the same helper used to fill and
		/// read the dropdown.
		/// </summary>
		private void SyncDropdownToCurrentShareFormat(GameShareFormat format)
		{
			if (shareFormatDropdown == null)
				return;

			int index = ShareFormatDropdownHelper.IndexOf(format);
			suppressDropdownCallback = true;
			shareFormatDropdown.SetValueWithoutNotify(index);
			shareFormatDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Applies the language at once as a preview without persisting it. All labels and dropdown
		/// texts are then redrawn in the new language. Cancel or close restores the baseline
		/// language through DiscardUnsavedChanges.
		/// </summary>
		private void OnLanguageDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp == null)
				return;
			if (index < 0 || index >= GameSettings.SupportedLanguageCodes.Length)
				return;

			string code = GameSettings.SupportedLanguageCodes[index];
			disp.ApplyLanguage(code, persistSettings: false);
			ApplyLocalizedLabels();
			MarkSettingsEdited();
		}

		/// <summary>
		/// Converts position to level, so index 4 gives level 5, clamped to the allowed range.
		/// </summary>
		private void OnGameLevelDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;

			int level = 1 + index;
			level = Mathf.Clamp(level, GameSettings.MinGameLevel, GameSettings.MaxGameLevel);
			disp.MyUserConf.MyGameSettings.CurrentGameLevel = level;
			MarkSettingsEdited();
		}

		/// <summary>
		/// After a mode change the stored representation is coerced to one valid for the new mode.
		/// The representation dropdown is then rebuilt, because its visible options depend on the
		/// mode.
		/// </summary>
		private void OnNumberSignModeDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;
			if (index < 0 || index >= NumberSignModes.Length)
				return;

			disp.MyUserConf.MyGameSettings.NumberSignMode = NumberSignModes[index];
			disp.MyUserConf.MyGameSettings.CoerceNumberRepresentationForSignMode();
			RefreshNumberRepresentationDropdown();
			MarkSettingsEdited();
		}

		/// <summary>
		/// The index is resolved against the list for the current sign mode, the same list the
		/// dropdown was filled from. An out-of-range index is ignored.
		/// </summary>
		private void OnNumberRepresentationDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;

			var visible = VisibleNumberRepresentationPreferences();
			if (index < 0 || index >= visible.Count)
				return;

			disp.MyUserConf.MyGameSettings.NumberRepresentation = visible[index];
			MarkSettingsEdited();
		}

		/// <summary>
		/// Position 0 is "yes" and 1 is "no", so true selects 0.
		/// </summary>
		private void RefreshHighlightDisabledCellsDropdown()
		{
			if (highlightDisabledCellsDropdown == null)
				return;

			ArConUgUiDialogScaffold.ApplyDropdownLayout(
				highlightDisabledCellsDropdown, highlightDisabledCellsDropdownTemplateRt, 2, dialogMetrics);

			// Missing settings show "no".
			bool selected = disp?.MyUserConf?.MyGameSettings?.HighlightDisabledCells ?? false;

			suppressDropdownCallback = true;
			highlightDisabledCellsDropdown.ClearOptions();
			highlightDisabledCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.highlight_disabled_cells.yes")));
			highlightDisabledCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.highlight_disabled_cells.no")));
			highlightDisabledCellsDropdown.SetValueWithoutNotify(selected ? 0 : 1);
			highlightDisabledCellsDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Options are added in the order allow, disable, error. The enum is cast to and from the
		/// dropdown position, so its underlying values must follow that order.
		/// </summary>
		private void RefreshBaselessCellsDropdown()
		{
			if (baselessCellsDropdown == null)
				return;

			ArConUgUiDialogScaffold.ApplyDropdownLayout(baselessCellsDropdown, baselessCellsDropdownTemplateRt, 3, dialogMetrics);

			// Missing settings show Disable.
			BaselessCellTreatment selected = disp?.MyUserConf?.MyGameSettings?.BaselessCellTreatment ?? BaselessCellTreatment.Disable;

			suppressDropdownCallback = true;
			baselessCellsDropdown.ClearOptions();
			baselessCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.baseless_cells.allow")));
			baselessCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.baseless_cells.disable")));
			baselessCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.baseless_cells.error")));
			baselessCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)selected, 0, 2));
			baselessCellsDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		/// <summary>
		/// Options are disable, then error, matching the enum's positions through the cast below.
		/// </summary>
		private void RefreshContradictingCellsDropdown()
		{
			if (contradictingCellsDropdown == null)
				return;

			ArConUgUiDialogScaffold.ApplyDropdownLayout(contradictingCellsDropdown, contradictingCellsDropdownTemplateRt, 2, dialogMetrics);

			// Missing settings show Error.
			ContradictingCellTreatment selected = disp?.MyUserConf?.MyGameSettings?.ContradictingCellTreatment ?? ContradictingCellTreatment.Error;

			suppressDropdownCallback = true;
			contradictingCellsDropdown.ClearOptions();
			contradictingCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.contradicting_cells.disable")));
			contradictingCellsDropdown.options.Add(new TMP_Dropdown.OptionData(HexLocalization.Get("settings.contradicting_cells.error")));
			contradictingCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)selected, 0, 1));
			contradictingCellsDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		private void SyncDropdownToCurrentHighlightDisabledCells(bool highlight)
		{
			if (highlightDisabledCellsDropdown == null)
				return;

			suppressDropdownCallback = true;
			highlightDisabledCellsDropdown.SetValueWithoutNotify(highlight ? 0 : 1);
			highlightDisabledCellsDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		private void SyncDropdownToCurrentBaselessCells(BaselessCellTreatment treatment)
		{
			if (baselessCellsDropdown == null)
				return;
			suppressDropdownCallback = true;
			baselessCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)treatment, 0, 2));
			baselessCellsDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		private void SyncDropdownToCurrentContradictingCells(ContradictingCellTreatment treatment)
		{
			if (contradictingCellsDropdown == null)
				return;
			suppressDropdownCallback = true;
			contradictingCellsDropdown.SetValueWithoutNotify(Mathf.Clamp((int)treatment, 0, 1));
			contradictingCellsDropdown.RefreshShownValue();
			suppressDropdownCallback = false;
		}

		private void OnHighlightDisabledCellsDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;

			// Any position other than 1 ("no") turns highlighting on.
			disp.MyUserConf.MyGameSettings.HighlightDisabledCells = index != 1;
			MarkSettingsEdited();
		}

		private void OnBaselessCellsDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;
			// Positions outside 0..2 are clamped before the cast, so they never produce an
			// undefined enum value.
			disp.MyUserConf.MyGameSettings.BaselessCellTreatment = (BaselessCellTreatment)Mathf.Clamp(index, 0, 2);
			MarkSettingsEdited();
		}

		private void OnContradictingCellsDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;
			// Clamped to 0..1 before the cast, as with the baseless-cell handler.
			disp.MyUserConf.MyGameSettings.ContradictingCellTreatment = (ContradictingCellTreatment)Mathf.Clamp(index, 0, 1);
			MarkSettingsEdited();
		}

		private void OnShareFormatDropdownChanged(int index)
		{
			if (suppressDropdownCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;
			// An out-of-range position is ignored rather than mapped.
			if (index < 0 || index >= ShareFormatDropdownHelper.Formats.Length)
				return;

			disp.MyUserConf.MyGameSettings.ShareFormat = ShareFormatDropdownHelper.FormatAt(index);
			MarkSettingsEdited();
		}

		/// <summary>
		/// Copies all four parsed fields into settings, not only the one that fired. It is ignored
		/// while the UI is being loaded from settings.
		/// </summary>
		private void OnIntegerFieldEnded()
		{
			if (suppressUiCallback || disp?.MyUserConf?.MyGameSettings == null)
				return;

			ApplyDraftFromUiToSettings();
			MarkSettingsEdited();
		}

		/// <summary>
		/// Resets the live settings object to its defaults and previews language, theme and
		/// volumes. It then reloads every control, but nothing is saved. Save stays enabled only if
		/// the defaults differ from the baseline, and closing without saving restores the baseline.
		/// </summary>
		private void ResetToDefaults()
		{
			if (disp?.MyUserConf?.MyGameSettings == null)
				return;

			disp.MyUserConf.MyGameSettings.ApplyPersistedSettingsDefaults();
			disp.ApplyLanguage(disp.MyUserConf.MyGameSettings.LanguageCode, persistSettings: false);
			ArConUiStyleProvider.ApplyFromGameSettings(disp.MyUserConf.MyGameSettings);
			ArConUiStyleProvider.ApplyAndRefresh();
			SyncUiFromGameSettings();
			ApplyLocalizedLabels();
			disp.GameAudioSCR?.ApplyVolumes(
				disp.MyUserConf.MyGameSettings.BackgroundMusicVolumePercent,
				disp.MyUserConf.MyGameSettings.SoundEffectsVolumePercent);
			MarkSettingsEdited();
		}

		/// <summary>
		/// Sets the text without firing the field's change events; the live listener would still
		/// ignore them while suppressUiCallback is set.
		/// </summary>
		private static void SetInputInt(TMP_InputField field, int value)
		{
			if (field == null)
				return;
			field.SetTextWithoutNotify(value.ToString());
		}

		/// <summary>
		/// Returns the fallback for a missing field, blank text, non-numeric text or a value
		/// outside the int range. Surrounding spaces are trimmed, so " 42 " parses as 42 and "4x"
		/// keeps the fallback.
		/// </summary>
		private static int ParseInputInt(TMP_InputField field, int fallback)
		{
			if (field == null || string.IsNullOrWhiteSpace(field.text))
				return fallback;
			return int.TryParse(field.text.Trim(), out int parsed) ? parsed : fallback;
		}

		private void ApplyVirtualScreenLayout()
		{
			// The size is recorded before the null checks, so Update does not retry every frame
			// when there is nothing to lay out yet.
			lastScreenWidth = Screen.width;
			lastScreenHeight = Screen.height;

			if (contentRoot == null || disp?.MyUserConf?.MyGameSettings == null)
				return;

			float minYxPercent = disp.MyUserConf.MyGameSettings.MinimalYXRatioPercent;
			// Metrics are recomputed from the current settings ratio. The content then gets new
			// horizontal bounds and spacing, and dropdowns are rebuilt so their list templates use
			// the new metrics.
			dialogMetrics = DialogLayoutMetrics.Compute(minYxPercent);
			VirtualScreenUiLayout.ApplyHorizontalBounds(contentRoot, 0f, 1f, minYxPercent);
			if (scrollContent != null)
				ArConUgUiDialogScaffold.ApplyDialogMetrics(scrollContent, dialogMetrics);
			RefreshDropdownOptionLabels();
		}
	}
}
