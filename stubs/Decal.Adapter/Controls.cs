// Stand-in for Decal's control wrappers. A value set from code raises no event; Click and
// Slide play a user's gesture and raise the control's event. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Decal.Adapter.Wrappers {
    public class ListWrapper {
        private readonly int columns;
        private readonly List<ListRow> rows = new List<ListRow>();

        internal ListWrapper(int columns) { this.columns = columns; }

        public event EventHandler<ListSelectEventArgs> Selected;

        public int RowCount { get { return rows.Count; } }

        public ListRow this[int row] { get { return rows[row]; } }

        public ListRow Add() {
            ListRow row = new ListRow(columns);
            rows.Add(row);
            return row;
        }

        public void Delete(int row) { rows.RemoveAt(row); }

        public void Click(int row, int column) { Selected?.Invoke(this, new ListSelectEventArgs(row, column)); }
    }

    public class ListRow {
        private readonly ListColumn[] cells;

        internal ListRow(int columns) {
            cells = new ListColumn[columns];
            for (int i = 0; i < columns; i++) {
                cells[i] = new ListColumn();
            }
        }

        public ListColumn this[int column] { get { return cells[column]; } }
    }

    /// <summary>
    /// One cell: sub 0 holds its value, sub 1 its icon.
    /// </summary>
    public class ListColumn {
        private readonly object[] data = new object[2];

        public Color Color { get; set; } = Color.White;

        public object this[int sub] {
            get { return data[sub]; }
            set { data[sub] = value; }
        }
    }

    public class CheckBoxWrapper {
        public event EventHandler<CheckBoxChangeEventArgs> Change;

        public bool Checked { get; set; }

        public void Click() {
            Checked = !Checked;
            Change?.Invoke(this, new CheckBoxChangeEventArgs());
        }
    }

    public class ChoiceWrapper {
        internal ChoiceWrapper(IEnumerable<string> options) { Text = new List<string>(options); }

        public List<string> Text { get; }

        public int Count { get { return Text.Count; } }

        public int Selected { get; set; }
    }

    public class SliderWrapper {
        public event EventHandler<IndexChangeEventArgs> Change;

        public int SliderPostition { get; set; }

        public void Slide(int position) {
            SliderPostition = position;
            Change?.Invoke(this, new IndexChangeEventArgs());
        }
    }

    public class StaticWrapper {
        public string Text { get; set; }
    }
}
