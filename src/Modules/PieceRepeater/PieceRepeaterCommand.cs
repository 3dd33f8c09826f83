/*
 * Registers the tool's console commands at most once. Two of them are shortcuts that run the
 * game's tool command for the Line and Shape tools, a third switches the anarchy setting, and a
 * fourth prints key-hint internals read through reflection.
 */
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using CyriVex.Config;
using TMPro;
using UnityEngine;

namespace CyriVex.Modules.PieceRepeater
{
    internal static class PieceRepeaterCommand
    {
        internal const string CommandName = "sonic_piece_repeater";
        /// <summary>
        /// Set on the first Register call so that later calls don't add the commands again.
        /// </summary>
        private static bool _registered;

        internal static void Register()
        {
            if (_registered)return;
            _registered = true;
            // Reads each named KeyHintManager field through reflection and prints it, with a
            // missing field printing as empty. Dictionary fields also list their entries, and
            // GameObject values report activeInHierarchy and every TMP_Text label beneath them,
            // inactive ones included.
            new Terminal.ConsoleCommand("sonic_hint_status","Read current key-hint state",(args)=>{var m=KeyHintManager.Instance;foreach(var n in new[]{"HasInitBaseGameObjects","KeyHintInstance","KeyHintContainer","KeyHints","KeyHintObjects"}){var v=AccessTools.Field(m.GetType(),n)?.GetValue(m);args.Context.AddString(n+"="+v);if(v is System.Collections.IDictionary d)foreach(System.Collections.DictionaryEntry e in d){args.Context.AddString("  "+e.Key+"="+e.Value);if(e.Value is GameObject g){args.Context.AddString("  active="+g.activeInHierarchy);foreach(var t in g.GetComponentsInChildren<TMP_Text>(true))args.Context.AddString("  label="+t.text);}}}});
            new Terminal.ConsoleCommand(CommandName,"Activate Line Tool. Select a build piece first, or use the configured sample key on a placed piece.",(args)=>args.Context.TryRunCommand("tool Line Tool"));
            new Terminal.ConsoleCommand("sonic_line_anarchy","Toggle Line Tool Anarchy Mode, or set it with on/off. Samples and network-spawns registered prefabs such as trees and creatures.",(args)=>
            {
                // args[0] is the command name. true/false is tried first, then on/off in any case;
                // with no argument the setting toggles, and anything else prints usage and changes
                // nothing.
                if(args.Length>1&&bool.TryParse(args[1],out bool value))PluginConfig.PieceRepeaterAnarchyMode.Value=value;
                else if(args.Length>1&&(args[1].Equals("on",StringComparison.OrdinalIgnoreCase)||args[1].Equals("off",StringComparison.OrdinalIgnoreCase)))PluginConfig.PieceRepeaterAnarchyMode.Value=args[1].Equals("on",StringComparison.OrdinalIgnoreCase);
                else if(args.Length==1)PluginConfig.PieceRepeaterAnarchyMode.Value=!PluginConfig.PieceRepeaterAnarchyMode.Value;
                else{args.Context.AddString("Usage: sonic_line_anarchy [on|off]");return;}
                PieceRepeaterController.Instance?.RefreshSettingsPreview();
                // The spacing prints with at most two decimals, so 1.5 shows as 1.5 and 2 as 2.
                args.Context.AddString("Line Tool Anarchy Mode "+(PluginConfig.PieceRepeaterAnarchyMode.Value?"ON":"OFF")+". Fallback spacing is "+PluginConfig.PieceRepeaterGroundPropSpacing.Value.ToString("0.##")+" m.");
            });
            new Terminal.ConsoleCommand("sonic_shape_tool","Activate Shape Tool. Select a build piece first, or use the configured sample key on a placed piece.",(args)=>args.Context.TryRunCommand("tool Shape Tool"));
        }
    }
}
