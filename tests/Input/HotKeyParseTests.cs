/*
 * Checks that hot key and mouse hook strings stored as modifier;key or modifier;message parse back
 * into their enum values, and that empty or incomplete strings are refused.
 */
using System.Windows.Input;
using UnManaged;
using Xunit;

namespace SyreTra.Tests.Input
{
    public class HotKeyParseTests
    {
        [Fact]
        public void HotKeyReadsModifierAndKeyAsTheSettingsDialogWritesThem()
        {
            KeyModifier km;
            Key k;
            // The string is built from the enums' own ToString, so the parser must read back
            // whatever form the flags combination takes.
            Assert.True(HotKey.TryParse((KeyModifier.Alt | KeyModifier.Ctrl).ToString() + ";" + Key.Up.ToString(), out km, out k));
            Assert.Equal(KeyModifier.Alt | KeyModifier.Ctrl, km);
            Assert.Equal(Key.Up, k);
            Assert.False(HotKey.TryParse("", out km, out k));
            Assert.False(HotKey.TryParse("Ctrl", out km, out k));
        }

        [Fact]
        public void MouseHookTakesTheWheelWhenOnlyAModifierIsStored()
        {
            KeyModifier km;
            MouseMessages mm;
            Assert.True(MouseHook.TryParse(KeyModifier.Ctrl.ToString(), out km, out mm));
            Assert.Equal(KeyModifier.Ctrl, km);
            Assert.Equal(MouseMessages.WM_MOUSEWHEEL, mm);
            Assert.True(MouseHook.TryParse("Shift;WM_LBUTTONDOWN", out km, out mm));
            Assert.Equal(MouseMessages.WM_LBUTTONDOWN, mm);
            Assert.False(MouseHook.TryParse("", out km, out mm));
        }
    }
}
