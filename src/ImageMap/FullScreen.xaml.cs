/*
 * Shows an image full screen inside the scroll viewer sv and zooms it by pinch or double tap. The
 * Scale setter resizes the border that holds the image and shows scrollbars only where the content
 * overflows. The State setter turns a fit mode into a scale and centres the other axis. Two-finger
 * touch frames drive a pinch: the first frame records an anchor, and later frames rescale and
 * scroll around it. Navigation hands Exif.CurrentImage to OnImageOpened, which records the pixel
 * size and sets isImageLoaded; the touch and double-tap handlers do nothing until that flag is
 * set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ImageMap
{
	public partial class FullScreen : PhoneApplicationPage
	{
		/// <summary>
		/// The Scale setter clamps to this range, so a pinch asking for 3.0 gives 2.
		/// </summary>
		private const double MinScale = 0.25;
		private const double MaxScale = 2;
		private double _scale = 1.0;

		private bool isImageLoaded = false;

		private enum ZoomState { FitWidth, FitHeight, Free }
		/// <summary>
		/// Free marks a scale set by a pinch, and the State setter then leaves scale and offsets
		/// alone.
		/// </summary>
		private ZoomState _state;

		private Size _imageSize;

		private bool _isPinching;
		/// <summary>
		/// These anchor fields are filled on the first frame of a pinch and read on each later
		/// frame.
		/// </summary>
		private Point _point0;
		private Point _point1;
		private double _distance;
		private Point _centerPoint;
		private Point _centerRelativeOffset;
		private Point _viewportCenter;
		private double _originalScale;

		public FullScreen()
		{
			InitializeComponent();

			Touch.FrameReported += new TouchFrameEventHandler(Touch_FrameReported);

			sv.SizeChanged += new SizeChangedEventHandler(sv_SizeChanged);
		}

		private ZoomState State
		{
			get { return _state; }
			set
			{
				_state = value;

				switch (_state)
				{
					case ZoomState.FitWidth:
						// For example, a 480-wide viewer and a 1200-pixel-wide image give 0.4.
						Scale = sv.ActualWidth / _imageSize.Width;
						// Layout must update so the scroll extent matches the new border before
						// scrolling to centre, at (scaled height minus viewport height) / 2.
						UpdateLayout();
						sv.ScrollToVerticalOffset((_imageSize.Height * Scale - sv.ViewportHeight) / 2);
						break;
					case ZoomState.FitHeight:
						Scale = sv.ActualHeight / _imageSize.Height;
						UpdateLayout();
						sv.ScrollToHorizontalOffset((_imageSize.Width * Scale - sv.ViewportWidth) / 2);
						break;

					default:
						break;
				}
			}
		}

		public double Scale
		{
			get { return _scale; }
			set
			{
				double clamped = Math.Min(MaxScale, Math.Max(MinScale, value));
				// An unchanged clamped value skips resizing and scrollbar updates.
				if (clamped != _scale)
				{
					_scale = clamped;
					border.Width = _imageSize.Width * _scale;
					border.Height = _imageSize.Height * _scale;
					sv.VerticalScrollBarVisibility = (border.Height > sv.ViewportHeight) ?
						ScrollBarVisibility.Visible : ScrollBarVisibility.Hidden;
					sv.HorizontalScrollBarVisibility = (border.Width > sv.ViewportWidth) ?
						ScrollBarVisibility.Visible : ScrollBarVisibility.Hidden;
				}
			}
		}

		/// <summary>
		/// Occurs when the container is resized
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void sv_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Fit scales divide by the image size, so they wait until an image is measured.
			if (_imageSize.Width > 0)
			{
				State = ZoomState.FitWidth;
			}
		}

		/// <summary>
		/// Occurs when a touch has been reported
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Touch_FrameReported(object sender, TouchFrameEventArgs e)
		{
			if (isImageLoaded)
			{
				Point point;
				// The positions are relative to border, so they are in scaled content coordinates.
				TouchPointCollection touchPoints = e.GetTouchPoints(border);

				// If there are more or less than 2 touch points, then
				// reset pinch state and exit.
				if (touchPoints.Count != 2)
				{
					_isPinching = false;
					return;
				}

				// Exit if either touch point has been cancelled.
				TouchPoint primaryTouchPoint = touchPoints[0];
				TouchPoint secondaryTouchPoint = touchPoints[1];
				if (primaryTouchPoint.Action == TouchAction.Cancel ||
					secondaryTouchPoint.Action == TouchAction.Cancel)
				{
					_isPinching = false;
					return;
				}

				point = primaryTouchPoint.Position;
				Point point2 = secondaryTouchPoint.Position;

				// Get the x and y delta between the two points.
				double xDelta = point2.X - point.X;
				double yDelta = point2.Y - point.Y;

				// Calculate the distance, rounded to a whole number.
				double distance = Math.Round(Math.Sqrt(xDelta * xDelta + yDelta * yDelta));

				if (!_isPinching)
				{
					// This is the initial 'pinch' state.
					_point0 = point;
					_point1 = point2;
					_centerPoint.X = _point0.X + xDelta / 2;
					_centerPoint.Y = _point0.Y + yDelta / 2;
					// Dividing by Scale gives the pinch centre in unscaled image units.
					_centerRelativeOffset.X = Math.Round(_centerPoint.X / Scale);
					_centerRelativeOffset.Y = Math.Round(_centerPoint.Y / Scale);
					// This is where the pinch centre sits inside the visible viewport.
					_viewportCenter = new Point(
						_centerPoint.X - sv.HorizontalOffset,
						_centerPoint.Y - sv.VerticalOffset);
					_distance = distance;
					_originalScale = Scale;
					_isPinching = true;
				}
				else
				{
					// A start distance of 100 and a current one of 150 give 1.5, applied to the
					// scale captured at the start.
					double ratio = Math.Round(distance / _distance, 3);
					Scale = _originalScale * ratio;
					State = ZoomState.Free;
					// At scale 1.5, image point (100,200) maps to (150,300); subtracting the
					// viewport centre keeps that point under the fingers.
					Point newOffset = new Point(_centerRelativeOffset.X * Scale, _centerRelativeOffset.Y * Scale);
					sv.ScrollToHorizontalOffset(newOffset.X - _viewportCenter.X);
					sv.ScrollToVerticalOffset(newOffset.Y - _viewportCenter.Y);
				}
			}
		}

		private void OnDoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
		{
			if (isImageLoaded)
			{
				switch (State)
				{
					// A double tap in any state other than FitWidth returns to FitWidth.
					case ZoomState.FitWidth:
						State = ZoomState.FitHeight;
						break;
					default:
						State = ZoomState.FitWidth;
						break;
				}
			}
		}

		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
		{
			if (Exif.CurrentImage != null)
			{
				image.Source = Exif.CurrentImage;
				// The event args are null here, and OnImageOpened casts the source to BitmapImage.
				OnImageOpened(image, null);
			}

			base.OnNavigatedTo(e);
		}

		protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
		{
			isImageLoaded = false;

			image.Source = null;

			// Going back leaves this page for good, so it stops handling touches.
			if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
			{
				Touch.FrameReported -= Touch_FrameReported;
			}

			base.OnNavigatedFrom(e);
		}

		private void OnImageOpened(object sender, RoutedEventArgs e)
		{
			// This guard keeps repeated calls from resetting the zoom.
			if (!isImageLoaded)
			{
				BitmapImage bitmap = (BitmapImage)image.Source;
				_imageSize.Width = bitmap.PixelWidth;
				_imageSize.Height = bitmap.PixelHeight;

				// The fit is applied before the flag is set, so touch input sees a sized border.
				State = ZoomState.FitWidth;

				isImageLoaded = true;
			}
		}
	}
}
