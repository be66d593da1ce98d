/*
 * Implements a clickable control whose border switches between a blue and a green colour scheme
 * and lightens while the left mouse button is held over it. MakeGreen and MakeBlue animate the
 * scheme and set isGreen. highlight and unhighlight read isGreen to choose the shade. The border
 * and label mouse handlers call highlight and unhighlight and record press and hover state in
 * public fields.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;


namespace GalneFen
{
	/// <summary>
	/// Interaction logic for ButtonSlider.xaml
	/// </summary>
	public partial class ButtonSlider : System.Windows.Controls.UserControl
	{

		/// <summary>
		/// Only set by SlideToRight and SlideToLeft; nothing shown here moves the control when it
		/// changes.
		/// </summary>
		public bool atRight;
		public bool isGreen;
		public bool isInButton;

        /// <summary>
        /// Set only by the border's press and release handlers. The label handlers leave it
        /// unchanged.
        /// </summary>
        public bool mousePressed;

		public ButtonSlider()
		{

			InitializeComponent();
		}

		public void SlideToRight()
		{
			atRight = true;
		}

		public void SlideToLeft()
		{
			atRight = false;
		}

		public void MakeGreen()
		{
			// Fades the fill and the outline to green over 300 ms, starting from the blue shades
			// that MakeBlue ends on.
			var a = new ColorAnimation(Color.FromRgb(0, 114, 195), Color.FromRgb(2, 148, 86), TimeSpan.FromMilliseconds(300));
			border.Background.BeginAnimation(SolidColorBrush.ColorProperty, a);
			a = new ColorAnimation(Color.FromRgb(0, 68, 136), Color.FromRgb(0, 97, 57), TimeSpan.FromMilliseconds(300));
			border.BorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, a);
			isGreen = true;
		}

		public void MakeBlue()
		{
			var a = new ColorAnimation(Color.FromRgb(2, 148, 86), Color.FromRgb(0, 114, 195), TimeSpan.FromMilliseconds(300));
			border.Background.BeginAnimation(SolidColorBrush.ColorProperty, a);
			a = new ColorAnimation(Color.FromRgb(0, 97, 57), Color.FromRgb(0, 68, 136), TimeSpan.FromMilliseconds(300));
			border.BorderBrush.BeginAnimation(SolidColorBrush.ColorProperty, a);
			isGreen = false;
		}

		/// <summary>
		/// Replaces the whole Background brush instead of animating it, so a later MakeGreen or
		/// MakeBlue animates this new brush.
		/// </summary>
		private void highlight()
		{
			if (isGreen)
			{
				border.Background = new SolidColorBrush(Color.FromRgb(88, 199, 152));
			}
			else
			{
				border.Background = new SolidColorBrush(Color.FromRgb(77, 181, 255));
			}
		}

		private void unhighlight()
		{
			// Restores the resting fill that MakeGreen (green) or MakeBlue (blue) finishes on.
			if (isGreen)
			{
				border.Background = new SolidColorBrush(Color.FromRgb(2, 148, 86));
			}
			else
			{
				border.Background = new SolidColorBrush(Color.FromRgb(0, 114, 195));
			}
		}

		private void Border_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
            mousePressed = true;
			highlight();
		}

		private void Border_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
            mousePressed = false;
            unhighlight();
		}

		private void Border_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			// The fill only changes if the button is held. A drag that leaves the control drops
			// the highlight, and one that comes back restores it.
			if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{
				unhighlight();
			}
			isInButton = false;
		}

		private void Border_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{
				highlight();
			}
			isInButton = true;
		}

		private void Border_PreviewMouseDown_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			

		}

		private void Border_PreviewMouseUp_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			
		}

		private void LblPrompt_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			highlight();
		}

		private void LblPrompt_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Unlike the border handlers, the label handlers do not update mousePressed.
			unhighlight();
		}

		private void LblPrompt_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{
				highlight();
			}
			isInButton = true;
		}

		private void LblPrompt_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{
				unhighlight();
			}
			isInButton = false;
		}
	}
}
