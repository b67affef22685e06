// Stand-in for Rewired, the game's input library: the controller lists and a gamepad template whose
// sticks, triggers, d-pad and buttons the host sets.
using System.Collections.Generic;
using UnityEngine;

namespace Rewired
{
    public sealed class ControllerHelper
    {
        public IList<Joystick> Joysticks { get; } = new List<Joystick>();
    }

    public static class ReInput
    {
        /// <summary>
        /// Settable so the host can mark input as ready; in Rewired this is read-only and becomes
        /// true once the input manager has initialised.
        /// </summary>
        public static bool isReady { get; set; }
        public static ControllerHelper controllers { get; private set; } = new ControllerHelper();

        internal static void Clear()
        {
            isReady = false;
            controllers = new ControllerHelper();
        }
    }

    public sealed class Player
    {
        public ControllerHelper controllers { get; } = new ControllerHelper();
    }

    public interface IControllerTemplate { }

    public sealed class Joystick
    {
        public string name;
        public IControllerTemplate template;

        public T GetTemplate<T>() where T : class, IControllerTemplate => template as T;
    }

    public interface IControllerTemplateButton
    {
        bool value { get; }
        bool justPressed { get; }
    }

    public interface IControllerTemplateAxis
    {
        float value { get; }
    }

    public interface IControllerTemplateThumbStick
    {
        Vector2 value { get; }
        IControllerTemplateButton press { get; }
    }

    public interface IControllerTemplateDPad
    {
        Vector2 value { get; }
    }

    public interface IGamepadTemplate : IControllerTemplate
    {
        IControllerTemplateThumbStick leftStick { get; }
        IControllerTemplateThumbStick rightStick { get; }
        IControllerTemplateAxis leftTrigger { get; }
        IControllerTemplateAxis rightTrigger { get; }
        IControllerTemplateDPad dPad { get; }
        IControllerTemplateButton a { get; }
        IControllerTemplateButton b { get; }
        IControllerTemplateButton x { get; }
        IControllerTemplateButton y { get; }
        IControllerTemplateButton leftBumper { get; }
        IControllerTemplateButton rightBumper { get; }
        IControllerTemplateButton back { get; }
    }

    /// <summary>A gamepad whose state the host sets; a button is justPressed in the first frame it is down.</summary>
    public sealed class Gamepad : IGamepadTemplate
    {
        public sealed class Button : IControllerTemplateButton
        {
            private int _downFrame = -1;
            public bool value { get; private set; }
            public bool justPressed => value && _downFrame == Time.frameCount;

            // Takes effect in the coming frame.
            public void Set(bool down)
            {
                if (down && !value) _downFrame = Time.frameCount + 1;
                value = down;
            }
        }

        public sealed class Axis : IControllerTemplateAxis
        {
            public float value { get; set; }
        }

        public sealed class Stick : IControllerTemplateThumbStick, IControllerTemplateDPad
        {
            public Vector2 value { get; set; }
            public Button press { get; } = new Button();
            IControllerTemplateButton IControllerTemplateThumbStick.press => press;
        }

        public Stick left = new Stick(), right = new Stick(), pad = new Stick();
        public Axis leftTriggerAxis = new Axis(), rightTriggerAxis = new Axis();
        public Button buttonA = new Button(), buttonB = new Button(), buttonX = new Button(), buttonY = new Button(),
            buttonLeftBumper = new Button(), buttonRightBumper = new Button(), buttonBack = new Button();

        public IControllerTemplateThumbStick leftStick => left;
        public IControllerTemplateThumbStick rightStick => right;
        public IControllerTemplateAxis leftTrigger => leftTriggerAxis;
        public IControllerTemplateAxis rightTrigger => rightTriggerAxis;
        public IControllerTemplateDPad dPad => pad;
        public IControllerTemplateButton a => buttonA;
        public IControllerTemplateButton b => buttonB;
        public IControllerTemplateButton x => buttonX;
        public IControllerTemplateButton y => buttonY;
        public IControllerTemplateButton leftBumper => buttonLeftBumper;
        public IControllerTemplateButton rightBumper => buttonRightBumper;
        public IControllerTemplateButton back => buttonBack;
    }
}
