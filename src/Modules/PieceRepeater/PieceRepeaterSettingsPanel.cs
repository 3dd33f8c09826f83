/*
 * Wooden in-game panel that edits the line tool's settings and forwards trace actions to the
 * controller. It is built lazily on first Open, or again whenever the GUI manager announces a
 * fresh custom GUI, and does nothing in headless runs. Most buttons flip or step a config entry
 * and then call Changed, which rewrites every label and asks the controller to redraw its preview.
 * Gap and trace-offset buttons go through the controller instead. While open it blocks game input;
 * Close hands control back and notifies the controller once per opening.
 */
using System;
using CyriVex.Config;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CyriVex.Modules.PieceRepeater
{
    internal sealed class PieceRepeaterSettingsPanel
    {
        private readonly PieceRepeaterController _controller;
        private GameObject _panel;
        private bool _open;
        private Text _curveValue, _curveAlgorithmValue, _radiusValue, _gapValue, _heightValue, _worldSnapValue,
            _downFillValue, _facingValue, _traceOffsetValue, _traceTargetValue;

        internal bool IsOpen { get { return _open; } }

        internal PieceRepeaterSettingsPanel(PieceRepeaterController controller)
        {
            _controller = controller;
            // Headless instances never subscribe, so no panel is built there.
            if (!GUIManager.IsHeadless()) GUIManager.OnCustomGUIAvailable += OnGuiReady;
        }

        internal void Open()
        {
            if (GUIManager.IsHeadless()) return;
            // Build can leave _panel null when the GUI is not ready, so it is checked again before
            // use.
            if (!_panel) Build();
            if (!_panel) return;
            RefreshLabels();
            _open = true;
            _panel.SetActive(true);
            GUIManager.BlockInput(true);
            // Clears axes so input held when the panel opens is not read by the game.
            Input.ResetInputAxes();
        }

        internal void Close(bool consumeInput)
        {
            // The guard limits OnSettingsClosed and the input unblock to one call per opening, so
            // the extra closes from Shutdown and OnGuiReady do nothing when already closed.
            if (!_open) return;
            _open = false;
            if (_panel) _panel.SetActive(false);
            // The panel's own buttons pass true, so their click does not carry into the game.
            if (consumeInput) Input.ResetInputAxes();
            GUIManager.BlockInput(false);
            _controller.OnSettingsClosed();
        }

        internal void Shutdown()
        {
            // Unsubscribes first so a later GUI event cannot rebuild a panel after shutdown.
            GUIManager.OnCustomGUIAvailable -= OnGuiReady;
            Close(false);
            if (_panel) UnityEngine.Object.Destroy(_panel);
            _panel = null;
        }

        private void OnGuiReady()
        {
            // A new custom GUI replaces the old one, so the panel is closed, its reference dropped
            // and a fresh panel built on the new front canvas.
            Close(false);
            _panel = null;
            Build();
        }

        private void Build()
        {
            // Does nothing until both the GUI manager and its front canvas exist.
            if (GUIManager.Instance == null || !GUIManager.CustomGUIFront) return;
            var gui = GUIManager.Instance;
            // Centred 530 × 686 panel; the rows below are anchored to its top centre, with y
            // offsets going down in steps of 46.
            _panel = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f,.5f), new Vector2(.5f,.5f), Vector2.zero, 530,686);
            _panel.SetActive(false);
            Label("Line Tool settings", 0,-34, 28, 490, gui.ValheimOrange);
            Label("Preview updates live. Fill down applies only at level height.", 0,-66, 14, 490, Color.white);

            Label("Path shape", -145,-112, 18, 190, Color.white);
            _curveValue = Label("", 60,-112, 18, 150, Color.white);
            Button("Change", 190,-112,88, () => { PluginConfig.PieceRepeaterRoundedCorners.Value = !PluginConfig.PieceRepeaterRoundedCorners.Value; Changed(); });

            Label("Curve solver (A/B)", -145,-158, 18, 190, Color.white);
            _curveAlgorithmValue = Label("", 60,-158, 18, 150, Color.white);
            // Two-way toggle between the Hermite and centripetal solvers.
            Button("Switch", 190,-158,88, () => { PluginConfig.PieceRepeaterCurveAlgorithm.Value = PluginConfig.PieceRepeaterCurveAlgorithm.Value == LineToolCurveAlgorithm.CurrentHermite ? LineToolCurveAlgorithm.CentripetalCatmullRom : LineToolCurveAlgorithm.CurrentHermite; Changed(); });

            Label("Smoothing distance (A)", -145,-204, 18, 190, Color.white);
            Button("-",5,-204,34, () => ChangeRadius(-.25f)); _radiusValue = Label("", 85,-204, 18, 90, Color.white);
            Button("+",162,-204,34, () => ChangeRadius(.25f));

            Label("Spacing offset", -145,-250, 18, 150, Color.white);
            // Gap steps by 0.1 m through the controller, which holds the value; only labels
            // refresh here.
            Button("-",5,-250,34, () => { _controller.SetGap(_controller.GapMeters - .1f); RefreshLabels(); });
            _gapValue = Label("", 85,-250, 18, 90, Color.white);
            Button("+",162,-250,34, () => { _controller.SetGap(_controller.GapMeters + .1f); RefreshLabels(); });

            Label("Height", -145,-296, 18, 150, Color.white);
            _heightValue = Label("", 60,-296, 18, 150, Color.white);
            Button("Change", 190,-296,88, () => { PluginConfig.PieceRepeaterLevelByDefault.Value = !PluginConfig.PieceRepeaterLevelByDefault.Value; Changed(); });

            Label("Fill down to terrain", -145,-342, 18, 190, Color.white);
            _downFillValue = Label("", 60,-342, 18, 100, Color.white);
            Button("Change", 190,-342,88, () => { PluginConfig.PieceRepeaterFillDownward.Value = !PluginConfig.PieceRepeaterFillDownward.Value; Changed(); });

            Label("Prop facing", -145,-388, 18, 150, Color.white);
            _facingValue = Label("", 60,-388, 18, 150, Color.white);
            Button("Change", 190,-388,88, () => { PluginConfig.PieceRepeaterPropFollowCurve.Value = !PluginConfig.PieceRepeaterPropFollowCurve.Value; Changed(); });

            Label("World direction snap", -145,-434, 18, 190, Color.white);
            _worldSnapValue = Label("", 60,-434, 18, 150, Color.white);
            Button("Change", 190,-434,88, () => { PluginConfig.PieceRepeaterWorldDirectionSnap.Value = !PluginConfig.PieceRepeaterWorldDirectionSnap.Value; Changed(); });

            Label("Trace wall offset", -145,-480, 18, 190, Color.white);
            Button("-",5,-480,34, () => { _controller.NudgeTraceOffset(-.1f); RefreshLabels(); });
            _traceOffsetValue = Label("", 85,-480, 18, 90, Color.white);
            Button("+",162,-480,34, () => { _controller.NudgeTraceOffset(.1f); RefreshLabels(); });
            // Trace actions close the panel first, consuming input, so the controller runs with
            // game input unblocked.
            Button("Trace wall",-165,-530,150, () => { Close(true); _controller.TraceCapturedWall(); });
            Button("Next row",0,-530,150, () => { Close(true); _controller.TraceNextRow(); });
            Button("Flip side",165,-530,150, () => { Close(true); _controller.FlipTraceSide(); });
            _traceTargetValue = Label("", 0,-572, 14, 490, Color.white);

            Button("Close",0,-628,110, () => { Close(true); });
            RefreshLabels();
        }

        private Text Label(string text, float x, float y, int size, float width, Color color)
        {
            // Text is anchored to the panel's top centre, 36 high; the Text component may be
            // absent, so callers can get null.
            var go = GUIManager.Instance.CreateText(text, _panel.transform, new Vector2(.5f,1), new Vector2(.5f,1),
                new Vector2(x,y), GUIManager.Instance.AveriaSerifBold, size, color, true, Color.black, width, 36, false);
            var label = go.GetComponent<Text>();
            if (label) label.alignment = TextAnchor.MiddleCenter;
            return label;
        }

        private void Button(string text, float x, float y, float width, Action action)
        {
            var go = GUIManager.Instance.CreateButton(text, _panel.transform, new Vector2(.5f,1), new Vector2(.5f,1),
                new Vector2(x,y), width, 36);
            var b = go.GetComponent<Button>();
            // A missing Button component leaves the control inert.
            if (b) b.onClick.AddListener(() => action());
        }

        private void ChangeRadius(float delta)
        {
            // Clamps to 0.25–6 m and rounds to quarter metres, e.g. 0.9 + 0.25 = 1.15 becomes
            // 1.25.
            float radius = Mathf.Clamp(PluginConfig.PieceRepeaterCornerRadius.Value + delta, .25f, 6f);
            PluginConfig.PieceRepeaterCornerRadius.Value = Mathf.Round(radius * 4f) / 4f;
            Changed();
        }

        private void Changed()
        {
            RefreshLabels();
            _controller.RefreshSettingsPreview();
        }

        private void RefreshLabels()
        {
            // Each label is checked because RefreshLabels can run before Build has created them.
            if (_curveValue) _curveValue.text = PluginConfig.PieceRepeaterRoundedCorners.Value ? "Curved" : "Linear";
            if (_curveAlgorithmValue) _curveAlgorithmValue.text = PluginConfig.PieceRepeaterCurveAlgorithm.Value == LineToolCurveAlgorithm.CurrentHermite ? "A: Current" : "B: Centripetal";
            // The radius is shown only for the Hermite solver; solver B shows a note instead.
            if (_radiusValue) _radiusValue.text = PluginConfig.PieceRepeaterCurveAlgorithm.Value == LineToolCurveAlgorithm.CurrentHermite ? PluginConfig.PieceRepeaterCornerRadius.Value.ToString("0.##") + " m" : "Ignored in B";
            if (_gapValue) _gapValue.text = _controller.GapMeters.ToString("0.##") + " m";
            if (_heightValue) _heightValue.text = PluginConfig.PieceRepeaterLevelByDefault.Value ? "Level" : "Follow surface";
            if (_worldSnapValue) _worldSnapValue.text = PluginConfig.PieceRepeaterWorldDirectionSnap.Value ? "On (22.5°)" : "Off";
            if (_downFillValue) _downFillValue.text = PluginConfig.PieceRepeaterFillDownward.Value ? "On (level only)" : "Off";
            if (_facingValue) _facingValue.text = PluginConfig.PieceRepeaterPropFollowCurve.Value ? "Tangent" : "Fixed";
            // The offset is shown only once the controller has a trace base.
            if (_traceOffsetValue) _traceOffsetValue.text = _controller.HasTraceBase ? _controller.TraceOffset.ToString("0.##") + " m" : "-";
            // Live read of what a trace would follow, in plain words.
            if (_traceTargetValue) { string target = _controller.TraceTargetLabel; _traceTargetValue.text = target != null ? "Trace wall follows the " + target + " you were looking at, on your side." : "To trace a wall: look at it, then open this panel."; }
        }
    }
}
