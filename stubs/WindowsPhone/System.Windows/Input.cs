// Stand-in for Silverlight's System.Windows.Input: gesture, mouse, key and touch arguments (raised by the host), input scopes.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        private readonly UIElement origin;
        private readonly Point position;

        public GestureEventArgs(UIElement origin, Point position)
        {
            this.origin = origin;
            this.position = position;
            OriginalSource = origin;
        }

        public bool Handled { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            Point a = origin.AbsolutePosition;
            Point b = relativeTo == null ? new Point() : relativeTo.AbsolutePosition;
            return new Point(position.X + a.X - b.X, position.Y + a.Y - b.Y);
        }
    }

    /// <summary>
    /// Empty here: unlike Silverlight's MouseEventArgs, it offers no GetPosition.
    /// </summary>
    public class MouseEventArgs : RoutedEventArgs
    {
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);

    /// <summary>
    /// Only a few keys are listed, in this stub's own order, so the numeric values differ from
    /// Silverlight's Key, and keys such as Tab or Escape are missing.
    /// </summary>
    public enum Key
    {
        None,
        Back,
        Enter,
        Space,
        D0, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        NumPad0, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        Unknown
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum TouchAction
    {
        Down,
        Move,
        Up,
        Cancel
    }

    // Position is relative to the root (absolute); GetTouchPoints makes it relative to an element.
    public sealed class TouchPoint
    {
        public TouchPoint(TouchAction action, Point position)
        {
            Action = action;
            Position = position;
        }

        public TouchAction Action { get; }
        public Point Position { get; }
    }

    public sealed class TouchPointCollection : Collection<TouchPoint>
    {
        internal TouchPointCollection(IList<TouchPoint> points) : base(points)
        {
        }
    }

    public sealed class TouchFrameEventArgs : EventArgs
    {
        private readonly TouchPoint[] points;

        internal TouchFrameEventArgs(TouchPoint[] points)
        {
            this.points = points;
        }

        public TouchPointCollection GetTouchPoints(UIElement relativeTo)
        {
            Point o = relativeTo == null ? new Point() : relativeTo.AbsolutePosition;
            return new TouchPointCollection(points.Select(p => new TouchPoint(p.Action, new Point(p.Position.X - o.X, p.Position.Y - o.Y))).ToList());
        }
    }

    public delegate void TouchFrameEventHandler(object sender, TouchFrameEventArgs e);

    public static class Touch
    {
        public static event TouchFrameEventHandler FrameReported;

        // Host: one frame of touch points (absolute positions).
        public static void ReportFrame(params TouchPoint[] points)
        {
            FrameReported?.Invoke(null, new TouchFrameEventArgs(points));
        }
    }

    public enum InputScopeNameValue
    {
        Default,
        Number,
        PostalCode
    }

    public class InputScopeName
    {
        public InputScopeNameValue NameValue { get; set; }
    }

    public class InputScope
    {
        public List<InputScopeName> Names { get; } = new List<InputScopeName>();
    }
}
