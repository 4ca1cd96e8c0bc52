using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MIVIFEN
{
	/// <summary>
	/// A thin bar that fills from the left. Position runs from 0 to 100; values outside are
	/// clamped.
	/// </summary>
	public class ProgressBar : Grid
	{
		private readonly Rectangle _bar = new Rectangle
		{
			Fill = new SolidColorBrush(Color.FromRgb(70, 160, 230)),
			HorizontalAlignment = HorizontalAlignment.Left
		};

		private int _position;

		public ProgressBar()
		{
			base.Children.Add(this._bar);
			base.SizeChanged += delegate
			{
				this.UpdateBar();
			};
		}

		public int Position
		{
			get
			{
				return this._position;
			}
			set
			{
				this._position = Math.Max(0, Math.Min(100, value));
				this.UpdateBar();
			}
		}

		private void UpdateBar()
		{
			this._bar.Width = base.ActualWidth * this._position / 100.0;
		}
	}
}
