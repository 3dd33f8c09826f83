/*
 * Writes optional timestamped diagnostics to a dedicated log file, and provides an in-game panel
 * for tuning placement offsets of one sampled prefab. The logger does nothing unless its config
 * toggle is on. It serializes writes behind a lock and creates the file path and a session header
 * on the first enabled call. The editor builds its panel through Jotunn's GUIManager and loads
 * saved offsets for the prefab in Open. Each +/- button changes one working value, rounds it and
 * pushes it to PrefabPlacementMetadata as preview offsets before asking the controller to redraw.
 * Save stores the values through the same metadata class, while Close clears the preview offsets,
 * releases the input block and notifies the controller.
 */
using System;
using System.IO;
using System.Text;
using Jotunn.Managers;
using CyriVex.Config;
using UnityEngine;
using UnityEngine.UI;

namespace CyriVex.Modules.PieceRepeater
{
    /// <summary>
    /// Appends one line per call to a log file under the BepInEx root, only while the
    /// LineToolDiagnostics config entry exists and is true.
    /// </summary>
    internal static class PieceRepeaterDiagnostics
    {
        /// <summary>
        /// Guards both the lazy path setup and every append, so concurrent callers cannot
        /// interleave lines or write the header twice.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Stays null until the first enabled Log call and is then kept, so the header is written
        /// once per process.
        /// </summary>
        private static string _path;

        internal static void Log(string category, string message)
        {
            // The null check covers calls made before config binding; such calls return without
            // touching the disk.
            if (PluginConfig.LineToolDiagnostics == null || !PluginConfig.LineToolDiagnostics.Value)
            {
                return;
            }

            try
            {
                // A line looks like "14:03:07.250 [Solve] message" followed by CRLF.
                string text = DateTime.Now.ToString("HH:mm:ss.fff") +
                    " [" + category + "] " + message +
                    "\r\n";
                lock (FileLock)
                {
                    if (_path == null)
                    {
                        string logs = Path.Combine(BepInEx.Paths.BepInExRootPath, "logs");
                        Directory.CreateDirectory(logs);
                        _path = Path.Combine(logs, "CyriVex-LineTool.log");
                        // The file is appended to, not truncated, so the header separates runs
                        // within one file.
                        File.AppendAllText(_path, string.Concat(
                            "\r\n=== Line Tool diagnostics ",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), " ===\r\n"), new UTF8Encoding(false));
                    }

                    // UTF8Encoding(false) writes no byte-order mark, which keeps repeated appends
                    // free of stray BOM bytes mid-file.
                    File.AppendAllText(_path, text, new UTF8Encoding(false));
                }
            }
            catch (Exception exception)
            {
                // I/O failures are reported to the mod logger and swallowed, so a diagnostics
                // write never throws into the caller.
                CyriVexPlugin.ModLogger?.LogWarning(
                    "[Line Tool] Could not write dedicated diagnostics: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Modal wood panel that edits three vector offsets and three scalar offsets for one prefab.
    /// Edits stay local and preview-only until Save.
    /// </summary>
    internal sealed class PieceRepeaterOffsetEditor
    {
        /// <summary>
        /// The three step tables are indexed in parallel by _stepIndex: index 0 gives 0.001 m and
        /// 0.1°, and index 2 gives 0.1 m and 5°. Position steps also drive the ground-contact
        /// offset.
        /// </summary>
        private static readonly float[] PositionSteps = { 0.001f, 0.01f, 0.1f };
        private static readonly float[] AngleSteps = { 0.1f, 1f, 5f };
        private static readonly string[] StepNames = { "Fine", "Medium", "Coarse" };

        private readonly PieceRepeaterController _controller;
        private GameObject _panel;
        private bool _open;
        /// <summary>
        /// May be null or whitespace when nothing was sampled; the panel still opens, with all
        /// values at zero.
        /// </summary>
        private string _prefabId;
        /// <summary>
        /// Working copies of the offsets, filled in Open and persisted only by Save.
        /// </summary>
        private Vector3 _positionOffset;
        private Vector3 _joinStartOffset;
        private Vector3 _joinEndOffset;
        private float _yawOffset;
        private float _tangentYawOffset;
        private float _bottomOffset;
        /// <summary>
        /// Shared by every row and never reset in Open, so the chosen step size carries over
        /// between sessions.
        /// </summary>
        private int _stepIndex;
        private Text _pieceLabel;
        private Text _statusLabel;
        private Text _stepLabel;
        private Text _positionXValue;
        private Text _positionYValue;
        private Text _positionZValue;
        /// <summary>
        /// Filled by VectorControlRow, with index 0, 1 and 2 for X, Y and Z.
        /// </summary>
        private readonly Text[] _joinStartValues = new Text[3];
        private readonly Text[] _joinEndValues = new Text[3];
        private Text _yawValue;
        private Text _tangentYawValue;
        private Text _bottomValue;

        /// <summary>
        /// Headless servers get no subscription and no panel; otherwise each custom-GUI
        /// availability event rebuilds the panel.
        /// </summary>
        internal PieceRepeaterOffsetEditor(PieceRepeaterController controller)
        {
            _controller = controller;
            if (!GUIManager.IsHeadless())
            {
                GUIManager.OnCustomGUIAvailable += OnGuiReady;
            }
        }

        internal bool IsOpen
        {
            get { return _open; }
        }

        /// <summary>
        /// Builds lazily. The second panel check covers Build bailing out when the custom GUI is
        /// not ready yet, in which case Open does nothing.
        /// </summary>
        internal void Open(string prefabId)
        {
            if (GUIManager.IsHeadless())
            {
                return;
            }

            if (!_panel)
            {
                Build();
            }

            if (!_panel)
            {
                return;
            }

            _prefabId = prefabId;
            _pieceLabel.text = string.IsNullOrWhiteSpace(prefabId)
                ? "No sampled piece — MMB a build piece first"
                : "Prefab: " + prefabId;
            _statusLabel.text = string.Empty;

            bool hasOffsets = PrefabPlacementMetadata.TryGetEditableOffsets(
                prefabId,
                out _positionOffset,
                out _joinStartOffset,
                out _joinEndOffset,
                out _yawOffset,
                out _tangentYawOffset,
                out _bottomOffset);
            // Resetting to zero keeps the previous prefab's values from leaking into a prefab with
            // no saved offsets.
            if (!hasOffsets)
            {
                _positionOffset = Vector3.zero;
                _joinStartOffset = _joinEndOffset = Vector3.zero;
                _yawOffset = _tangentYawOffset = _bottomOffset = 0F;
            }

            RefreshValues();
            _open = true;
            _panel.SetActive(true);
            // Blocking game input and resetting axes keeps the key or click that opened the panel
            // from also acting in the world.
            GUIManager.BlockInput(true);
            Input.ResetInputAxes();
        }

        /// <summary>
        /// Returns early when already closed, so Shutdown and OnGuiReady can call it
        /// unconditionally. Clearing preview offsets drops unsaved edits.
        /// </summary>
        internal void Close(bool consumeInput)
        {
            if (!_open)
            {
                return;
            }

            PrefabPlacementMetadata.ClearPreviewOffsets(_prefabId);
            _open = false;
            if (_panel)
            {
                _panel.SetActive(false);
            }

            // Cancel passes true so the button click does not leak into gameplay input; Shutdown
            // and rebuilds pass false.
            if (consumeInput)
            {
                Input.ResetInputAxes();
            }

            GUIManager.BlockInput(false);
            _controller.OffsetEditorClosed();
        }

        internal void Shutdown()
        {
            // Unsubscribing first means no later GUI event can rebuild a panel after shutdown.
            GUIManager.OnCustomGUIAvailable -= OnGuiReady;
            Close(false);
            if (_panel)
            {
                UnityEngine.Object.Destroy(_panel);
            }

            _panel = null;
        }

        private void OnGuiReady()
        {
            // Ends any open session before the reference is replaced, so input blocking and
            // preview offsets are released first.
            Close(false);
            _panel = null;
            Build();
        }

        private void Build()
        {
            // Leaves _panel untouched when the GUI is unavailable; Open checks the panel again
            // after calling Build.
            if (GUIManager.Instance == null || !GUIManager.CustomGUIFront)
            {
                return;
            }

            GUIManager gui = GUIManager.Instance;
            // A 560×690 panel centred on screen. Children anchor to its top centre, so their
            // negative y values run downward from the top edge.
            _panel = gui.CreateWoodpanel(
                GUIManager.CustomGUIFront.transform,
                new Vector2(0.5F, 0.5F),
                new Vector2(0.5F, 0.5F),
                Vector2.zero,
                560F,
                690F,
                true);
            // Built hidden; only Open shows it.
            _panel.SetActive(false);
            Label("Piece offsets", 0F, -27F, 26, 490F, gui.ValheimOrange);
            Label("Local X/Y/Z join edits re-solve later pieces; root offset repeats on each piece.", 0F, -58F, 14, 520F, Color.white);
            _pieceLabel = Label(string.Empty, 0F, -87F, 17, 490F, Color.white);
            _stepLabel = Label(string.Empty, -45F, -119F, 16, 220F, Color.white);
            Button("Step", 125F, -117F, 88F, CycleStep);

            Label("Join start correction — local metres", 0F, -158F, 18, 480F, Color.white);
            VectorControlRow(_joinStartValues, -194F, (axis, delta) => ChangeJoinOffset(true, axis, delta));
            Label("Join end correction — local metres", 0F, -246F, 18, 480F, Color.white);
            VectorControlRow(_joinEndValues, -282F, (axis, delta) => ChangeJoinOffset(false, axis, delta));
            Label("Whole-piece root correction (moves every repeat)", 0F, -333F, 16, 490F, Color.white);

            // The root-offset rows are staggered: X, Y and Z sit at x -117, 0 and 117 and step
            // down 33 units each.
            AxisRow("X", -117F, -367F, out _positionXValue,
                () => ChangePosition(0, -PositionSteps[_stepIndex]),
                () => ChangePosition(0, PositionSteps[_stepIndex]));
            AxisRow("Y", 0F, -400F, out _positionYValue,
                () => ChangePosition(1, -PositionSteps[_stepIndex]),
                () => ChangePosition(1, PositionSteps[_stepIndex]));
            AxisRow("Z", 117F, -433F, out _positionZValue,
                () => ChangePosition(2, -PositionSteps[_stepIndex]),
                () => ChangePosition(2, PositionSteps[_stepIndex]));
            // ChangeAngle takes the field by ref, so the same method edits either yaw value.
            ValueRow("Piece yaw correction", "°", -471F, out _yawValue,
                () => ChangeAngle(ref _yawOffset, -AngleSteps[_stepIndex]),
                () => ChangeAngle(ref _yawOffset, AngleSteps[_stepIndex]));
            ValueRow("Tangent-facing correction", "°", -510F, out _tangentYawValue,
                () => ChangeAngle(ref _tangentYawOffset, -AngleSteps[_stepIndex]),
                () => ChangeAngle(ref _tangentYawOffset, AngleSteps[_stepIndex]));
            ValueRow("Ground-contact offset", "m", -549F, out _bottomValue,
                () => ChangeBottom(-PositionSteps[_stepIndex]),
                () => ChangeBottom(PositionSteps[_stepIndex]));

            _statusLabel = Label(string.Empty, 0F, -592F, 13, 500F, Color.white);
            Button("Save", -66F, -632F, 112F, Save);
            Button("Cancel", 66F, -632F, 112F, Cancel);
            // Fills every label from the current working values, which matters after a rebuild.
            RefreshValues();
        }

        private void AxisRow(
            string axis,
            float centerX,
            float y,
            out Text value,
            Action decrement,
            Action increment)
        {
            // The pieces sit at fixed offsets from centerX: the axis name at -73, minus at -34,
            // value at +4 and plus at +49.
            Label(axis, centerX - 73F, y - 2F, 17, 28F, Color.white);
            Button("−", centerX - 34F, y, 34F, decrement);
            value = Label("0.000", centerX + 4F, y - 1F, 17, 68F, Color.white);
            Button("+", centerX + 49F, y, 34F, increment);
        }

        private void VectorControlRow(Text[] values, float y, Action<int, float> change)
        {
            string[] axes = { "X", "Y", "Z" };
            for (int axis = 0; axis < 3; ++axis)
            {
                // Columns land at x -155, 0 and 155 for axes 0, 1 and 2.
                float x = (axis - 1) * 155F;
                Label(axes[axis], x, y + 11F, 14, 44F, Color.white);
                // A per-iteration copy is needed because a C# for-loop variable is shared, and
                // closures capturing it would all see 3 after the loop.
                int capturedAxis = axis;
                // The step is read at click time, so cycling Step changes what existing buttons
                // add.
                Button("−", x - 47F, y - 13F, 34F, () =>
                    change(capturedAxis, -PositionSteps[_stepIndex]));
                values[axis] = Label("0.000", x, y - 13F, 14, 54F, Color.white);
                Button("+", x + 47F, y - 13F, 34F, () =>
                    change(capturedAxis, PositionSteps[_stepIndex]));
            }
        }

        private void ValueRow(
            string label,
            string unit,
            float y,
            out Text value,
            Action decrement,
            Action increment)
        {
            Label(label, -115F, y - 2F, 16, 245F, Color.white);
            Button("−", 50F, y, 36F, decrement);
            value = Label("0.000 " + unit, 128F, y - 1F, 17, 108F, Color.white);
            Button("+", 206F, y, 36F, increment);
        }

        private Text Label(
            string text,
            float x,
            float y,
            int size,
            float width,
            Color color)
        {
            GameObject gameObject = GUIManager.Instance.CreateText(
                text,
                _panel.transform,
                new Vector2(0.5F, 1F),
                new Vector2(0.5F, 1F),
                new Vector2(x, y),
                GUIManager.Instance.AveriaSerifBold,
                size,
                color,
                true,
                Color.black,
                width,
                30F,
                false);
            Text label = gameObject.GetComponent<Text>();
            // GetComponent may return null; callers such as RefreshValues null-check each label
            // before writing.
            if (label)
            {
                label.alignment = TextAnchor.MiddleCenter;
            }

            return label;
        }

        private void Button(string text, float x, float y, float width, Action action)
        {
            GameObject gameObject = GUIManager.Instance.CreateButton(
                text,
                _panel.transform,
                new Vector2(0.5F, 1F),
                new Vector2(0.5F, 1F),
                new Vector2(x, y),
                width,
                32F);
            Button button = gameObject.GetComponent<Button>();
            if (button)
            {
                button.onClick.AddListener(() => action());
            }
        }

        private void CycleStep()
        {
            // Wraps around: Coarse at index 2 goes back to Fine at index 0.
            _stepIndex = (_stepIndex + 1) % StepNames.Length;
            RefreshValues();
        }

        private void ChangePosition(int axis, float delta)
        {
            if (axis == 0)
            {
                // Rounding to millimetres stops float drift from repeated steps: 0.1 + 0.001
                // stores 0.101 rather than an accumulated near-value.
                _positionOffset.x = Mathf.Round((_positionOffset.x + delta) * 1000F) / 1000F;
            }
            else if (axis == 1)
            {
                _positionOffset.y = Mathf.Round((_positionOffset.y + delta) * 1000F) / 1000F;
            }
            else
            {
                _positionOffset.z = Mathf.Round((_positionOffset.z + delta) * 1000F) / 1000F;
            }

            RefreshValues();
            UpdateLivePreview();
        }

        private void ChangeJoinOffset(bool start, int axis, float delta)
        {
            // Vector3 is a struct, so this is a copy; it is edited and then written back to the
            // chosen field.
            Vector3 value = start ? _joinStartOffset : _joinEndOffset;
            if (axis == 0)
            {
                value.x = Mathf.Round((value.x + delta) * 1000F) / 1000F;
            }
            else if (axis == 1)
            {
                value.y = Mathf.Round((value.y + delta) * 1000F) / 1000F;
            }
            else
            {
                value.z = Mathf.Round((value.z + delta) * 1000F) / 1000F;
            }

            if (start)
            {
                _joinStartOffset = value;
            }
            else
            {
                _joinEndOffset = value;
            }

            RefreshValues();
            UpdateLivePreview();
        }

        private void ChangeAngle(ref float value, float delta)
        {
            // Rounds to a tenth of a degree, so 12.3 + 5 gives 17.3. The value is not wrapped into
            // a 0–360 range.
            value = Mathf.Round((value + delta) * 10F) / 10F;
            RefreshValues();
            UpdateLivePreview();
        }

        private void ChangeBottom(float delta)
        {
            _bottomOffset = Mathf.Round((_bottomOffset + delta) * 1000F) / 1000F;
            RefreshValues();
            UpdateLivePreview();
        }

        private void UpdateLivePreview()
        {
            // Stores the working values as per-prefab preview offsets, which the controller's
            // refresh then renders.
            PrefabPlacementMetadata.SetPreviewOffsets(
                _prefabId,
                _positionOffset,
                _joinStartOffset,
                _joinEndOffset,
                _yawOffset,
                _tangentYawOffset,
                _bottomOffset);
            _controller.RefreshOffsetPreview();
            if (_statusLabel)
            {
                _statusLabel.text = "Preview updated. Save to keep these offsets.";
            }
        }

        private void RefreshValues()
        {
            if (_stepLabel)
            {
                // At the Medium step this reads "Step: Medium  0.01 m / 1°". Invariant culture
                // keeps a dot as the decimal separator.
                _stepLabel.text = "Step: " + StepNames[_stepIndex] + "  " +
                    PositionSteps[_stepIndex].ToString("0.###",
                        System.Globalization.CultureInfo.InvariantCulture) + " m / " +
                    AngleSteps[_stepIndex].ToString("0.#",
                        System.Globalization.CultureInfo.InvariantCulture) + "°";
            }

            if (_positionXValue)
            {
                _positionXValue.text = _positionOffset.x.ToString("0.000",
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            if (_positionYValue)
            {
                _positionYValue.text = _positionOffset.y.ToString("0.000",
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            if (_positionZValue)
            {
                _positionZValue.text = _positionOffset.z.ToString("0.000",
                    System.Globalization.CultureInfo.InvariantCulture);
            }

            for (int axis = 0; axis < 3; ++axis)
            {
                float startValue = axis == 0
                    ? _joinStartOffset.x
                    : axis == 1 ? _joinStartOffset.y : _joinStartOffset.z;
                float endValue = axis == 0
                    ? _joinEndOffset.x
                    : axis == 1 ? _joinEndOffset.y : _joinEndOffset.z;
                if (_joinStartValues[axis])
                {
                    _joinStartValues[axis].text = startValue.ToString("0.000",
                        System.Globalization.CultureInfo.InvariantCulture);
                }

                if (_joinEndValues[axis])
                {
                    _joinEndValues[axis].text = endValue.ToString("0.000",
                        System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            if (_yawValue)
            {
                _yawValue.text = _yawOffset.ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture) + "°";
            }

            if (_tangentYawValue)
            {
                _tangentYawValue.text = _tangentYawOffset.ToString("0.0",
                    System.Globalization.CultureInfo.InvariantCulture) + "°";
            }

            if (_bottomValue)
            {
                _bottomValue.text = _bottomOffset.ToString("0.000",
                    System.Globalization.CultureInfo.InvariantCulture) + " m";
            }
        }

        private void Save()
        {
            string message;
            // On failure the metadata's message is shown and the panel stays open with the edits
            // intact.
            if (!PrefabPlacementMetadata.SaveEditableOffsets(
                    _prefabId,
                    _positionOffset,
                    _joinStartOffset,
                    _joinEndOffset,
                    _yawOffset,
                    _tangentYawOffset,
                    _bottomOffset,
                    out message))
            {
                _statusLabel.text = message;
                return;
            }

            // Saving does not close the panel, so editing can continue; Close still clears the
            // preview offsets later.
            _statusLabel.text = "Saved for " + _prefabId + ". Preview updated.";
            _controller.RefreshOffsetPreview();
        }

        private void Cancel()
        {
            // Closing without saving throws away the working values, because Close clears the
            // preview offsets.
            Close(true);
        }
    }
}
