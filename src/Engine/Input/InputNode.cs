using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;

namespace Engine.Input
{
    [JsonObject]
    public class InputNode
    {
        private GameCommand gameCommand;
        private List<UniversalInputCombo> inputCombos;
        private bool pressed;
        private bool toggled;
        private bool ticked;
        private int tickCount;
        private float heldTime;

        [JsonIgnore]
        public List<UniversalInputCombo> InternalInputCombos { get { return inputCombos; } }
        [JsonIgnore]
        public GameCommand GameCommand { get => gameCommand; set => gameCommand = value; }
        [JsonProperty]
        public string Command 
        {
            get => gameCommand.ToString();
            // Enum.Parse is case-sensitive and throws on a name that is not in GameCommand.
            set => gameCommand = (GameCommand)Enum.Parse(typeof(GameCommand), value);
        }
        [JsonProperty]
        public List<string> InputCombos { get; set; }
        /// <summary>
        /// Call before serializing. InputCombos is not kept in sync with the live combos.
        /// </summary>
        public void PreGet()
        {
            var inputCombosSerialized = new List<string>();
            foreach (var combo in inputCombos)
            {
                inputCombosSerialized.Add(combo.Value);
            }
            InputCombos = inputCombosSerialized;
        }
        /// <summary>
        /// Call after deserializing. A null InputCombos throws here.
        /// </summary>
        public void PostSet()
        {
            inputCombos = new List<UniversalInputCombo>();
            foreach (var combo in InputCombos)
            {
                inputCombos.Add(new UniversalInputCombo { Value = combo });
            }
        }

        public InputNode()
        {
            Clear();
        }
        public InputNode(GameCommand gameCommand) : this()
        {
            this.gameCommand = gameCommand;
        }

        // Returns if a combo conflicts with any combo of the command
        public bool Conflict(UniversalInputCombo combo)
        {
            // With no combos, nothing conflicts.
            foreach (var gameCombo in inputCombos)
            {
                if (combo.Conflict(gameCombo)) return true;
            }
            return false;
        }

        // Clears the command of all combos
        public void Clear()
        {
            inputCombos = new List<UniversalInputCombo>();
        }
        // Replaces all combos for the command with a single combo
        public void SetCombo(string inputCombo)
        {
            inputCombos = new List<UniversalInputCombo> { new UniversalInputCombo(inputCombo) };
        }
        // Adds a combo to the command
        public void AddCombo(string inputCombo)
        {
            inputCombos.Add(new UniversalInputCombo(inputCombo));
        }

        // Clears all state
        public void Reset()
        {
            foreach (var combo in inputCombos)
            {
                combo.Reset();
            }
            // Takes the current state so a key held through a reset does not show as JustPressed
            // on the next Update.
            pressed = GetPressedState();
            toggled = false;
            ticked = false;
            tickCount = 0;
            heldTime = 0;
        }

        // Updates the pressed and toggled state of the command
        public void Update()
        {
            toggled = false;
            ticked = false;
            bool currentPressed = GetPressedState();
            if (currentPressed != pressed)
            {
                // Toggled lasts only for the Update in which the state changed.
                toggled = true;
            }
            pressed = currentPressed;
        }

        // Returns if any combo is pressed
        private bool GetPressedState()
        {
            foreach (var combo in inputCombos)
            {
                if (combo.GetPressedState()) return true;
            }
            return false;
        }

        /// <summary>
        /// Call after Update each frame, since Update clears ticked. Ticks once on press, again
        /// after 0.5s held, then every 0.08s.
        /// </summary>
        public void UpdateRepeater(GameTime gameTime)
        {
            ticked = false;
            if (pressed)
            {
                if (tickCount == 0)
                {
                    tickCount = 1;
                    heldTime = 0;
                    ticked = true;
                }
                else
                {
                    var newHeldTime = heldTime + (float)gameTime.ElapsedGameTime.TotalSeconds;
                    if (tickCount == 1 && newHeldTime >= 0.5f)
                    {
                        // Initial repeat delay has passed
                        ticked = true;
                        tickCount = 2;
                        // Restarts the timer from this frame's elapsed time, capped. With 0.48s
                        // held and 1/60s frames, 0.4967 does not tick but 0.5134 does, leaving
                        // heldTime at about 0.0167.
                        heldTime = Math.Min(newHeldTime - heldTime, 0.2f);
                    }
                    else if (tickCount > 1 && newHeldTime >= 0.08f)
                    {
                        // Continual repeat
                        ticked = true;
                        tickCount += 1;
                        // The cap keeps one long frame from carrying more than one repeat interval
                        // forward.
                        heldTime = Math.Min(newHeldTime - heldTime, 0.08f);
                    }
                    else
                    {
                        // No repeat, just accumulate held time
                        heldTime = newHeldTime;
                    }
                }
            }
            else
            {
                // Zero makes the next press tick at once.
                tickCount = 0;
            }
        }
        // Returns if the command is held this update
        public bool Held()
        {
            return pressed;
        }
        // Returns if the state of the command has toggled to down this update
        public bool JustPressed()
        {
            return pressed && toggled;
        }
        // Returns if the state of the command has toggled to up this update
        public bool JustReleased()
        {
            return !pressed && toggled;
        }
        // Returns if the command produced a repeat tick this update
        public bool Ticked()
        {
            return ticked;
        }
    }
}
