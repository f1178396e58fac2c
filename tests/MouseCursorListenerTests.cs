/*
 * Checks that MouseCursorListener turns SetCursor calls into MouseCursorChanged events that name
 * the shape, reports nothing while stopped, and reports again after a second Start.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Quavilor.SecondScreen.Input;
using Xunit;

namespace Quavilor.SecondScreen.Input.Tests
{
    public class MouseCursorListenerTests
    {
        [DllImport("user32.dll")]
        static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

        [DllImport("user32.dll")]
        static extern IntPtr SetCursor(IntPtr hCursor);

        const int IDC_IBEAM = 32513;
        const int IDC_HAND = 32649;

        [Fact]
        public void ShapeChangesAreNamedUntilStopAndStartWorksAgain()
        {
            var changes = new List<MouseCursorType>();
            var listener = new MouseCursorListener();
            listener.MouseCursorChanged += (sender, type) => changes.Add(type);

            listener.Start();
            SetCursor(LoadCursor(IntPtr.Zero, IDC_HAND));
            SetCursor(LoadCursor(IntPtr.Zero, IDC_IBEAM));
            // This handle is not loaded from any known cursor id, and the test expects it to be
            // named Arrow.
            SetCursor(new IntPtr(0x7fff0001));
            listener.Stop();
            SetCursor(LoadCursor(IntPtr.Zero, IDC_HAND));
            // The IDC_HAND change made after Stop must be missing, so exactly three changes are
            // recorded here.
            Assert.Equal(new[] { MouseCursorType.Hand, MouseCursorType.IBeam, MouseCursorType.Arrow }, changes);

            listener.Start();
            SetCursor(LoadCursor(IntPtr.Zero, IDC_IBEAM));
            listener.Stop();
            Assert.Equal(MouseCursorType.IBeam, changes[3]);
        }
    }
}
