// Stand-in for Unity's Input System package: the further keys the program reads.
namespace UnityEngine.InputSystem
{
    public partial class Keyboard
    {
        public Controls.KeyControl eKey => this["e"];
        public Controls.KeyControl leftCtrlKey => this["leftctrl"];
        public Controls.KeyControl rightCtrlKey => this["rightctrl"];
        public Controls.KeyControl f9Key => this["f9"];
        public Controls.KeyControl f10Key => this["f10"];
    }
}
