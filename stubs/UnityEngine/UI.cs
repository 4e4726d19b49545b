// Stand-in for the Unity engine (UI.RawImage, TMPro text, InputSystem callback context, Unity.Collections.Allocator): plain working replacement, not Unity's code.
using System;

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture { get; set; }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Behaviour
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

namespace UnityEngine.InputSystem
{
    public class InputAction
    {
        public struct CallbackContext
        {
            private readonly bool _performed;
            private readonly object _value;

            // Stand-in only: the phase and the control's value the callback sees.
            public CallbackContext(bool performed, object value)
            {
                _performed = performed;
                _value = value;
            }

            public bool performed => _performed;

            public TValue ReadValue<TValue>() where TValue : struct
            {
                if (_value == null) return default;
                if (_value is TValue v) return v;
                throw new InvalidOperationException("Cannot read value of type '" + typeof(TValue).Name + "' from a control of type '" + _value.GetType().Name + "'");
            }
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator
    {
        Invalid = 0,
        None = 0,
        Temp = 2,
        TempJob = 3,
        Persistent = 4,
        AudioKernel = 5
    }
}
