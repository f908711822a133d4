/*
 * Keeps one InputNode per GameCommand in a dictionary that every query goes through. The static
 * constructor fills it with Default's bindings, so lookups work before any config is loaded.
 * Update advances every node once a frame. SaveConfig writes the nodes and AskSetControls to
 * controls.json, and LoadConfig rebuilds the dictionary as the defaults overlaid with whatever
 * nodes that file holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Engine.Util;

namespace Engine.Input
{
    /// <summary>
    /// One InputNode per GameCommand, updated once a frame. The bindings and AskSetControls are
    /// saved to controls.json in the working directory.
    /// </summary>
    public static class InputManager
    {
        private const string ControlsPath = "controls.json";

        /// <summary>
        /// Bind and LoadConfig replace entries whole rather than editing them, so a node taken from
        /// GetNode earlier may no longer be the one being updated.
        /// </summary>
        private static Dictionary<GameCommand, InputNode> nodes = new Dictionary<GameCommand, InputNode>();

        /// <summary>
        /// True until the player has configured the controls or declined to.
        /// </summary>
        public static bool AskSetControls { get; set; } = true;

        static InputManager()
        {
            Default();
        }

        public static bool Held(GameCommand command)
        {
            // The indexer throws KeyNotFoundException for a command that Default does not bind and
            // no loaded file supplies.
            return nodes[command].Held();
        }

        public static bool JustPressed(GameCommand command)
        {
            return nodes[command].JustPressed();
        }

        public static bool Ticked(GameCommand command)
        {
            return nodes[command].Ticked();
        }

        public static InputNode GetNode(GameCommand command)
        {
            return nodes[command];
        }

        public static void Reset()
        {
            foreach (InputNode node in nodes.Values)
            {
                node.Reset();
            }
        }

        public static void Reset(GameCommand command)
        {
            nodes[command].Reset();
        }

        /// <summary>
        /// Call once a frame, before the scenes update.
        /// </summary>
        public static void Update(GameTime gameTime)
        {
            foreach (InputNode node in nodes.Values)
            {
                // Each node's own Update runs before its repeater update in the same pass.
                node.Update();
                node.UpdateRepeater(gameTime);
            }
        }

        /// <summary>
        /// Binds every command to its default keys and gamepad buttons.
        /// </summary>
        public static void Default()
        {
            // Some keys are bound to several commands, such as Up and MenuUp, or Escape for
            // MenuCancel and Pause. Each command gets its own node, so each reports the key
            // independently. Calling this also discards any loaded bindings.
            Bind(GameCommand.Up, "Keyboard.Up", "Gamepad.Up", "Gamepad.LUp");
            Bind(GameCommand.Down, "Keyboard.Down", "Gamepad.Down", "Gamepad.LDown");
            Bind(GameCommand.Left, "Keyboard.Left", "Gamepad.Left", "Gamepad.LLeft");
            Bind(GameCommand.Right, "Keyboard.Right", "Gamepad.Right", "Gamepad.LRight");
            Bind(GameCommand.Action1, "Keyboard.Z", "Gamepad.X");
            Bind(GameCommand.Action2, "Keyboard.X", "Gamepad.Y");
            Bind(GameCommand.Action3, "Keyboard.C", "Gamepad.LB");
            Bind(GameCommand.Skip, "Keyboard.Space", "Gamepad.RB");
            Bind(GameCommand.MenuUp, "Keyboard.Up", "Gamepad.Up", "Gamepad.LUp");
            Bind(GameCommand.MenuDown, "Keyboard.Down", "Gamepad.Down", "Gamepad.LDown");
            Bind(GameCommand.MenuLeft, "Keyboard.Left", "Gamepad.Left", "Gamepad.LLeft");
            Bind(GameCommand.MenuRight, "Keyboard.Right", "Gamepad.Right", "Gamepad.LRight");
            Bind(GameCommand.MenuConfirm, "Keyboard.Enter", "Keyboard.Z", "Gamepad.A");
            Bind(GameCommand.MenuCancel, "Keyboard.Escape", "Keyboard.X", "Gamepad.B");
            Bind(GameCommand.Save, "Keyboard.S");
            Bind(GameCommand.Load, "Keyboard.L");
            Bind(GameCommand.New, "Keyboard.N");
            Bind(GameCommand.Edit, "Keyboard.E");
            Bind(GameCommand.Play, "Keyboard.P");
            Bind(GameCommand.Tab, "Keyboard.Tab");
            Bind(GameCommand.Pause, "Keyboard.Escape", "Gamepad.Start");
            Bind(GameCommand.SafeBack, "Keyboard.Back", "Gamepad.Back");
            Bind(GameCommand.TextLeft, "Keyboard.Left");
            Bind(GameCommand.TextRight, "Keyboard.Right");
        }

        private static void Bind(GameCommand command, params string[] combos)
        {
            // A fresh node is built instead of adding to the existing one, so rebinding a command
            // drops its old combos.
            InputNode node = new InputNode(command);
            foreach (string combo in combos)
            {
                node.AddCombo(combo);
            }
            // Reset runs before the node is stored, so it starts each binding from a reset state.
            node.Reset();
            nodes[command] = node;
        }

        public static void SaveConfig()
        {
            ControlsFile file = new ControlsFile();
            file.AskSetControls = AskSetControls;
            foreach (InputNode node in nodes.Values)
            {
                // PreGet runs on each node before it joins the list that is written in a single
                // Save call.
                node.PreGet();
                file.Commands.Add(node);
            }
            JsonHelper<ControlsFile>.Save(ControlsPath, file);
        }

        /// <summary>
        /// Reads the saved bindings over the defaults. With no saved file the defaults stay.
        /// </summary>
        public static void LoadConfig()
        {
            // Restoring the defaults first means commands missing from the file keep their default
            // bindings. Nodes from an earlier load are also dropped.
            Default();
            // With no file, AskSetControls keeps its current value.
            if (!File.Exists(ControlsPath))
                return;
            ControlsFile file = JsonHelper<ControlsFile>.Load(ControlsPath);
            AskSetControls = file.AskSetControls;
            foreach (InputNode node in file.Commands)
            {
                // Each loaded node gets PostSet and then Reset before it replaces the default. If
                // the file lists a command twice, the later entry wins.
                node.PostSet();
                node.Reset();
                nodes[node.GameCommand] = node;
            }
        }

        /// <summary>
        /// This is the JSON shape of controls.json: the prompt flag plus the list of nodes.
        /// </summary>
        private class ControlsFile
        {
            public bool AskSetControls { get; set; }
            public List<InputNode> Commands { get; set; } = new List<InputNode>();
        }
    }
}
