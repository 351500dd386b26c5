/*
 * Shows a full-screen agreement overlay under a given parent. The overlay has a title, a
 * scrollable body, a newsletter opt-in toggle, and Agree and Cancel buttons. The panel is built
 * once, on first use, and reused. RunUntilResolved is a coroutine that resets the result, shows
 * the panel and activates its input scope, then yields every frame until the resolved flag is set.
 * Agree starts AcceptRoutine on the host MonoBehaviour, which waits for
 * UserAgreementService.AcceptAndSync and takes the result from its callback. Cancel resolves at
 * once. The syncing flag blocks both buttons while a sync runs. Callers read WasAccepted after the
 * coroutine ends.
 */
using System;
using System.Collections;
using Assets.Scripts.App;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Assets.Scripts.Scenes.ArCon
{
	/// <summary>The user agreement (opt-in): an overlay on the menu screen.</summary>
	public class AccountAgreementOverlayPresenter
	{
		private readonly RectTransform parent;
		private readonly MonoBehaviour coroutineHost;
		/// <summary>
		/// Called only from OnCancel: the Cancel button or the input scope's cancel action. It is
		/// not called when a sync fails.
		/// </summary>
		private readonly Action onCancel;

		private GameObject panel;
		private TextMeshProUGUI titleLabel;
		private TextMeshProUGUI bodyLabel;
		private TextMeshProUGUI newsletterLabel;
		private Toggle newsletterToggle;

		private Transform agreementButtonRow;
		private RectTransform panelRect;
		private DialogLayoutMetrics dialogMetrics;
		private ArConDialogInputScope inputScope;
		private Button agreeButton;
		private Button cancelButton;

		/// <summary>
		/// resolved ends the wait loop in RunUntilResolved and accepted holds the outcome. Both are
		/// cleared at the start of every run.
		/// </summary>
		private bool resolved;
		private bool accepted;
		/// <summary>True while Agree's sync runs; Agree and Cancel wait for it.</summary>
		private bool syncing;

		/// <summary>
		/// Only stores its arguments; no UI exists until EnsureBuilt or RunUntilResolved.
		/// </summary>
		public AccountAgreementOverlayPresenter(RectTransform parent, MonoBehaviour coroutineHost, Action onCancel)
		{
			this.parent = parent;
			this.coroutineHost = coroutineHost;
			this.onCancel = onCancel;
		}

		public bool WasAccepted
		{
			get { return accepted; }
		}

		/// <summary>
		/// Idempotent: a second call keeps the existing panel, which BuildPanel leaves inactive.
		/// </summary>
		public void EnsureBuilt()
		{
			if (panel != null)
			{
				return;
			}
			panel = BuildPanel(parent);
		}

		/// <summary>Yields until the user taps Agree or Cancel. Caller checks WasAccepted.</summary>
		public IEnumerator RunUntilResolved()
		{
			// Builds first, so the toggle, labels and input scope exist before they are reset and
			// shown.
			EnsureBuilt();
			resolved = false;
			accepted = false;
			// Clears the opt-in on every run, so a choice from an earlier showing does not carry
			// over.
			if (newsletterToggle != null)
			{
				newsletterToggle.isOn = false;
			}
			// Metrics are recomputed each time from the current ratio setting, then the labels are
			// refreshed. This is also where the body text is first filled, because BuildPanel
			// leaves it empty.
			ApplyOverlayLayout();
			RefreshLocalizedLabels();
			panel.SetActive(true);
			if (inputScope != null)
			{
				inputScope.Activate();
			}
			// No timeout; only OnCancel or AcceptRoutine setting resolved lets the loop end.
			while (!resolved)
			{
				yield return null;
			}
			panel.SetActive(false);
			if (inputScope != null)
			{
				inputScope.Deactivate();
			}
		}

		public void RefreshLocalizedLabels()
		{
			if (titleLabel != null)
			{
				titleLabel.text = HexLocalization.Get("user_agreement.title");
			}
			if (bodyLabel != null)
			{
				bodyLabel.text = HexLocalization.Get("user_agreement.body");
			}
			if (newsletterLabel != null)
			{
				newsletterLabel.text = HexLocalization.Get("user_agreement.newsletter_label");
			}

			// Button labels live under the stored button row and are resized with the freshly
			// computed metrics.
			ArConOverlayWidgets.RefreshOverlayButtonLabels(agreementButtonRow, dialogMetrics);
		}

		private void ApplyOverlayLayout()
		{
			dialogMetrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);
			if (panelRect != null)
			{
				ArConUgUiDialogScaffold.ApplyOverlayPanelMetrics(panelRect, dialogMetrics);
			}
		}

		private void OnAgree()
		{
			// Repeated taps while a sync is pending start no second AcceptRoutine.
			if (syncing)
			{
				return;
			}
			syncing = true;
			// Runs on coroutineHost because this presenter is not a MonoBehaviour and cannot start
			// coroutines itself.
			coroutineHost.StartCoroutine(AcceptRoutine());
		}

		private IEnumerator AcceptRoutine()
		{
			// done and ok are set by the callback. The loop after the yield keeps waiting if the
			// callback fires later than the yielded enumerator finishes.
			bool done = false;
			bool ok = false;
			yield return UserAgreementService.AcceptAndSync("1.0", newsletterToggle != null && newsletterToggle.isOn, success =>
			{
				ok = success;
				done = true;
			});
			while (!done)
			{
				yield return null;
			}
			// accepted is set before resolved, so WasAccepted is final when RunUntilResolved
			// resumes. A failed sync closes the overlay with accepted false and does not invoke
			// onCancel.
			syncing = false;
			accepted = ok;
			resolved = true;
		}

		private void OnCancel()
		{
			// Cancel is ignored during a sync, so it cannot override a pending acceptance.
			if (syncing)
			{
				return;
			}
			accepted = false;
			resolved = true;
			if (onCancel != null)
			{
				onCancel();
			}
		}

		private GameObject BuildPanel(RectTransform parentRt)
		{
			// The root is stretched over the whole parent, so the overlay covers the menu screen.
			var root = new GameObject("AccountAgreementPanel", typeof(RectTransform));
			var rootRt = root.GetComponent<RectTransform>();
			rootRt.SetParent(parentRt, false);
			rootRt.anchorMin = Vector2.zero;
			rootRt.anchorMax = Vector2.one;
			rootRt.offsetMin = Vector2.zero;
			rootRt.offsetMax = Vector2.zero;

			// Kept so ApplyOverlayLayout can resize the panel on later runs.
			panelRect = rootRt;
			inputScope = ArConDialogInputScope.Attach(rootRt);
			// Routes the scope's cancel action to the same handler as the Cancel button.
			inputScope.SetCancelAction(OnCancel);

			// Metrics are needed now because padding, row heights and font sizes below are taken
			// from them.
			dialogMetrics = DialogLayoutMetrics.Compute(GameSettings.Standard().MinimalYXRatioPercent);

			var backdrop = root.AddComponent<Image>();
			ArConUgUiStyles.ApplySolidFill(backdrop, ArConUiTheme.PanelBackground);
			// The backdrop receives pointer events across the full area, so the menu underneath
			// cannot be clicked.
			backdrop.raycastTarget = true;

			var vlg = root.AddComponent<VerticalLayoutGroup>();
			vlg.padding = new RectOffset(
				Mathf.RoundToInt(dialogMetrics.PanelPaddingHorizontal),
				Mathf.RoundToInt(dialogMetrics.PanelPaddingHorizontal),
				Mathf.RoundToInt(dialogMetrics.PanelPaddingTop),
				Mathf.RoundToInt(dialogMetrics.PanelPaddingBottom));
			vlg.spacing = dialogMetrics.Spacing;
			vlg.childAlignment = TextAnchor.UpperCenter;
			vlg.childControlWidth = true;
			vlg.childControlHeight = true;
			vlg.childForceExpandWidth = true;

			var titleGo = new GameObject("Title", typeof(RectTransform));
			titleGo.transform.SetParent(root.transform, false);
			var titleLe = titleGo.AddComponent<LayoutElement>();
			titleLe.flexibleHeight = 1f;
			titleLe.minHeight = dialogMetrics.TitleRowHeight;
			titleLabel = titleGo.AddComponent<TextMeshProUGUI>();
			titleLabel.text = HexLocalization.Get("user_agreement.title");
			titleLabel.fontSize = dialogMetrics.TitleFontSize;
			titleLabel.fontStyle = FontStyles.Bold;
			titleLabel.alignment = TextAlignmentOptions.Center;
			ArConUgUiStyles.ApplyTitleLabel(titleLabel);

			// Creates the body label with the given metrics; its text is set later by
			// RefreshLocalizedLabels.
			bodyLabel = ArConOverlayWidgets.CreateScrollableBody(root.transform, dialogMetrics, null);

			// Newsletter toggle row
			var toggleRow = new GameObject("NewsletterToggle", typeof(RectTransform));
			toggleRow.transform.SetParent(root.transform, false);
			var toggleRowLe = toggleRow.AddComponent<LayoutElement>();
			toggleRowLe.flexibleHeight = 1f;
			toggleRowLe.preferredHeight = dialogMetrics.LabelRowHeight;

			var toggleHlg = toggleRow.AddComponent<HorizontalLayoutGroup>();
			toggleHlg.spacing = 12f;
			toggleHlg.childAlignment = TextAnchor.MiddleLeft;
			toggleHlg.childControlWidth = true;
			toggleHlg.childForceExpandWidth = true;

			var checkboxGo = new GameObject("Toggle", typeof(RectTransform));
			checkboxGo.transform.SetParent(toggleRow.transform, false);
			var checkLe = checkboxGo.AddComponent<LayoutElement>();
			checkLe.preferredWidth = dialogMetrics.RadioButtonSize;
			checkLe.minWidth = dialogMetrics.RadioButtonSize;
			// Starts off; RunUntilResolved also clears it on every showing.
			newsletterToggle = checkboxGo.AddComponent<Toggle>();
			newsletterToggle.isOn = false;
			var checkBg = checkboxGo.AddComponent<Image>();
			checkBg.color = ArConUiTheme.FieldBackground;
			// The background is tinted by the toggle's states, and the inner checkmark (inset 6
			// units per side) is the graphic shown when the toggle is on.
			newsletterToggle.targetGraphic = checkBg;

			var checkMarkGo = new GameObject("Checkmark", typeof(RectTransform));
			checkMarkGo.transform.SetParent(checkboxGo.transform, false);
			var checkMarkRt = checkMarkGo.GetComponent<RectTransform>();
			checkMarkRt.anchorMin = Vector2.zero;
			checkMarkRt.anchorMax = Vector2.one;
			checkMarkRt.offsetMin = new Vector2(6f, 6f);
			checkMarkRt.offsetMax = new Vector2(-6f, -6f);
			var checkMark = checkMarkGo.AddComponent<Image>();
			checkMark.color = ArConUiTheme.ButtonBackground;
			newsletterToggle.graphic = checkMark;

			var newsletterLabelGo = new GameObject("Label", typeof(RectTransform));
			newsletterLabelGo.transform.SetParent(toggleRow.transform, false);
			var nlLe = newsletterLabelGo.AddComponent<LayoutElement>();
			nlLe.flexibleWidth = 1f;
			newsletterLabel = newsletterLabelGo.AddComponent<TextMeshProUGUI>();
			newsletterLabel.text = HexLocalization.Get("user_agreement.newsletter_label");
			newsletterLabel.fontSize = dialogMetrics.BodyFontSize;
			newsletterLabel.alignment = TextAlignmentOptions.MidlineLeft;
			ArConUgUiStyles.SetWordWrapping(newsletterLabel, true);
			ArConUgUiStyles.ApplyBodyLabel(newsletterLabel);

			// The toggle is registered with the input scope before the two buttons.
			ArConUgUiDialogScaffold.RegisterFocusable(inputScope, newsletterToggle);

			var buttonsRow = new GameObject("Buttons", typeof(RectTransform));
			buttonsRow.transform.SetParent(root.transform, false);
			var buttonsRowLe = buttonsRow.AddComponent<LayoutElement>();
			buttonsRowLe.flexibleHeight = 1f;
			buttonsRowLe.preferredHeight = dialogMetrics.ButtonHeight;
			buttonsRowLe.minHeight = dialogMetrics.ButtonHeight;
			var buttonsHlg = buttonsRow.AddComponent<HorizontalLayoutGroup>();
			buttonsHlg.spacing = dialogMetrics.Spacing;
			buttonsHlg.childAlignment = TextAnchor.MiddleCenter;
			buttonsHlg.childControlWidth = true;
			buttonsHlg.childForceExpandWidth = true;

			agreeButton = CreateOverlayButton(
				buttonsRow,
				"agreement.agree",
				OnAgree);

			cancelButton = CreateOverlayButton(
				buttonsRow,
				"agreement.cancel",
				OnCancel);

			// Agree receives focus first when the scope is activated.
			inputScope.SetFirstFocus(agreeButton);

			// Stored for ArConOverlayWidgets.RefreshOverlayButtonLabels.
			agreementButtonRow = buttonsRow.transform;

			// Hidden until RunUntilResolved activates it.
			root.SetActive(false);
			return root;
		}

		private Button CreateOverlayButton(GameObject parent, string labelKey, UnityAction onClick)
		{
			// The object name is the key with dots replaced, for example "agreement.agree" becomes
			// "agreement_agree".
			var go = new GameObject(labelKey.Replace('.', '_'), typeof(RectTransform));
			go.transform.SetParent(parent.transform, false);
			var le = go.AddComponent<LayoutElement>();
			le.minHeight = dialogMetrics.ButtonHeight;
			le.preferredHeight = dialogMetrics.ButtonHeight;
			le.flexibleWidth = 1f;
			var image = go.AddComponent<Image>();
			var button = go.AddComponent<Button>();
			button.targetGraphic = image;
			var labelGo = new GameObject("Label", typeof(RectTransform));
			labelGo.transform.SetParent(go.transform, false);
			var labelRt = labelGo.GetComponent<RectTransform>();
			labelRt.anchorMin = Vector2.zero;
			labelRt.anchorMax = Vector2.one;
			labelRt.offsetMin = Vector2.zero;
			labelRt.offsetMax = Vector2.zero;
			var label = labelGo.AddComponent<TextMeshProUGUI>();
			label.alignment = TextAlignmentOptions.Center;
			label.text = HexLocalization.Get(labelKey);
			// Applied after the label child exists, with the current metrics. The listener is then
			// added, and the button is registered as focusable.
			MobileUiFontScale.ApplyMenuActionButton(button, dialogMetrics);
			button.onClick.AddListener(onClick);
			ArConUgUiDialogScaffold.RegisterFocusable(inputScope, button);
			return button;
		}
	}
}
