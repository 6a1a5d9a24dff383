/*
 * Names the two input device kinds: keyboard or controller.
 */
namespace CalnoDex.Controls;


public enum InputDevice { Keyboard, Controller }
