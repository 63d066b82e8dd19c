// A stand-in for Virindi View Service (VVS), the window library of the game's plugin host. It is
// not the real VVS: it holds only the members UnityAC calls, keeps each control's state (texts,
// colours, rows, visibility, current tab) and lets the host or a test press, click and type.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;
using VirindiViewService.Controls;

namespace VirindiViewService
{
    public enum WriteTextFormats { None, Center, Right }

    // An icon; nothing is drawn, so it is not kept.
    public sealed class ACImage
    {
        public ACImage(Bitmap bitmap)
        {
        }
    }

    public sealed class ControlGroup
    {
        public HudControl HeadControl;
    }

    public sealed class HudView : IDisposable
    {
        // The control that has the keyboard, if any.
        public static HudControl FocusControl;

        public readonly string Title;
        public readonly ControlGroup Controls = new ControlGroup();
        private bool visible;

        /// <summary>
        /// The size, icon, resizable flag and key are ignored and no window is created, whereas
        /// real VVS builds its window from them.
        /// </summary>
        public HudView(string title, int width, int height, ACImage icon, bool resizable, string key)
        {
            Title = title;
        }

        public event EventHandler VisibleChanged;

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (visible == value) return;
                visible = value;
                // Every change is also written to the console, which real VVS does not do.
                Console.WriteLine("[VVS] " + Title + " window " + (value ? "shown" : "hidden"));
                if (VisibleChanged != null) VisibleChanged(this, EventArgs.Empty);
            }
        }

        public bool Disposed { get; private set; }

        public void Dispose()
        {
            Disposed = true;
        }
    }
}

namespace VirindiViewService.Controls
{
    public abstract class HudControl
    {
    }

    public sealed class HudFixedLayout : HudControl
    {
        public readonly List<HudControl> Children = new List<HudControl>();

        /// <summary>
        /// The rectangle is ignored and only the child list is kept, whereas real VVS places the
        /// control at that position.
        /// </summary>
        public void AddControl(HudControl control, Rectangle where)
        {
            Children.Add(control);
        }
    }

    public sealed class HudTabView : HudControl
    {
        public readonly List<HudControl> Tabs = new List<HudControl>();
        public readonly List<string> TabNames = new List<string>();
        public int CurrentTab;

        public void AddTab(HudControl content, string name)
        {
            Tabs.Add(content);
            TabNames.Add(name);
        }
    }

    public class HudStaticText : HudControl
    {
        public string Text = string.Empty;
        public Color TextColor;
        public WriteTextFormats TextAlignment;
    }

    public sealed class HudTextBox : HudControl
    {
        // Typing sets it.
        public string Text = string.Empty;
    }

    public sealed class HudButton : HudControl
    {
        public string Text = string.Empty;
        public event EventHandler Hit;

        public void Press()
        {
            if (Hit != null) Hit(this, EventArgs.Empty);
        }
    }

    public sealed class HudCheckBox : HudControl
    {
        public string Text = string.Empty;
        private bool isChecked;
        public event EventHandler Change;

        // A new value raises Change, whoever sets it.
        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                if (Change != null) Change(this, EventArgs.Empty);
            }
        }
    }

    public sealed class HudList : HudControl
    {
        public delegate void ClickHandler(object sender, int row, int col);

        private readonly List<Type> columns = new List<Type>();
        public readonly List<HudListRowAccessor> Rows = new List<HudListRowAccessor>();
        public int ScrollPosition;
        public event ClickHandler Click;

        public int MaxScroll { get { return Math.Max(0, Rows.Count - 1); } }

        public void AddColumn(Type type, int width, string name)
        {
            columns.Add(type);
        }

        public HudListRowAccessor AddRow()
        {
            HudListRowAccessor row = new HudListRowAccessor();
            foreach (Type type in columns) row.Cells.Add((HudControl)Activator.CreateInstance(type));
            Rows.Add(row);
            return row;
        }

        public void ClearRows()
        {
            Rows.Clear();
        }

        public void ClickRow(int row, int col)
        {
            if (Click != null) Click(this, row, col);
        }

        public sealed class HudListRowAccessor
        {
            public readonly List<HudControl> Cells = new List<HudControl>();

            public HudControl this[int column] { get { return Cells[column]; } }
        }
    }
}
