/*
 * Draws a gradient-colored frame window in one of two ways: around a given rectangle, shrinking
 * toward its centre over a fixed number of frames and then hiding, or around a target window for
 * as long as spinning lasts. Both paths compute a rectangle with InitializeDimensions, place the
 * window with SetSize and rotate the gradient stops with SpinColors. The spinning path shares
 * state across threads. A background thread polls isSpinning and sends each step to the
 * dispatcher. A hook on the target's message loop makes the frame transparent when the target
 * hides or minimizes, and re-places it while the target moves. The hook and the spin loop do
 * nothing until SpinForever has set a target.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Threading;
using System.CodeDom.Compiler;
using System.Windows.Forms;
using Math = System.Math;

namespace TalkMouseUiCore
{
	public partial class RainbowBorderAnimation : Window
	{
		/// <summary>
		/// Window messages handled in WndProc; SIZE_MINIMIZED is the WM_SIZE wParam value sent when
		/// a window is minimized.
		/// </summary>
		const int WM_SHOWWINDOW = 0x00000018;
		const int WM_SIZE = 0x0005;
		const int WM_MOVING = 0x0216;
		const int SIZE_MINIMIZED = 0x0001;
		/// <summary>
		/// Corner radius used when SetBorderRadius gets null, which is what ShowInitialShrinkFrame
		/// passes.
		/// </summary>
		const int DEFAULT_WIN_11_CORNER_RADIUS = 8;

		/// <summary>
		/// Kept so the next InitWindowMovementHook call can remove the hook it added before.
		/// </summary>
		HwndSource _hwndSrc;
		HwndSourceHook _hwndSrcHook;
		IntPtr? hWnd;

		/// <summary>
		/// PlayShrink runs SHRINK_FRAMES steps, each followed by SHRINK_PAUSE_MS, while the spin
		/// loop waits SPIN_PAUSE_MS between steps; BORDER_THICKNESS insets the frame from the
		/// target, separately from the XAML border that GetThickness reads.
		/// </summary>
		const int SHRINK_FRAMES = 18;
		const int SPIN_PAUSE_MS = 125;
		const int SHRINK_PAUSE_MS = 15;
		const double COLOR_OFFSET = 0.1;
		const int BORDER_THICKNESS = 4;

		/// <summary>
		/// Set true by SpinForeverInterior and false by StopSpin on the caller's thread, and read
		/// by the spin thread, which stops after its current pause once it sees false.
		/// </summary>
		bool isSpinning = false;
		/// <summary>
		/// Palette that WndProc restores when the target is shown again or restored from minimized.
		/// </summary>
		Palette spinForeverPalete = Palette.Rainbow;
		Window? spinForeverTargetRef;

		/// <summary>
		/// Transparent sets every gradient stop to a transparent color, which hides the frame
		/// without closing the window.
		/// </summary>
		public enum Palette
		{
			Transparent = 0,
			Rainbow = 1,
			ElvoVex = 2
		}

		/// <summary>
		/// Rectangle in screen units; SetSize reads only left, top, width and height from it.
		/// </summary>
		struct Dimensions
		{
			public int top;
			public int bottom;
			public int left;
			public int right;
			public int width;
			public int height;
			public Dimensions()
			{
				top = 0;
				bottom = 0;
				left = 0;
				right = 0;
				width = 0;
				height = 0;
			}

			public Dimensions(int all)
			{
				top = all;
				bottom = all;
				left = all;
				right = all;
				width = all;
				height = all;
			}
		};

		/// <summary>
		/// StopShowing leaves the window hidden, transparent and zero-sized until an animation
		/// starts.
		/// </summary>
		public RainbowBorderAnimation()
		{
			InitializeComponent();
			StopShowing();
		}

		/// <summary>
		/// Hooks the target window's message loop so the frame can hide, reappear and follow it as
		/// it moves. Does nothing until SpinForever has set a target. The hook added by an earlier
		/// call is removed first, so only one stays.
		/// </summary>
		void InitWindowMovementHook()
		{
			if (spinForeverTargetRef == null)
				return;

			var hWnd = new WindowInteropHelper(spinForeverTargetRef).Handle;
			var src = HwndSource.FromHwnd(hWnd);

			_hwndSrc?.RemoveHook(_hwndSrcHook);
			_hwndSrc = src;
			_hwndSrcHook = WndProc;
			src.AddHook(_hwndSrcHook);
		}

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			if (spinForeverTargetRef == null)
				return IntPtr.Zero;

			switch (msg)
			{
				case WM_SHOWWINDOW:
					// For WM_SHOWWINDOW, a zero wParam means the target is being hidden.
					if (wParam == IntPtr.Zero)
						ApplyPalette(Palette.Transparent);
					else
						ApplyPalette(spinForeverPalete);
					break;
				case WM_SIZE:
					if (wParam == SIZE_MINIMIZED)
						ApplyPalette(Palette.Transparent);
					else
						ApplyPalette(spinForeverPalete);
					break;
				case WM_MOVING:
					// Re-places the frame from the target's current Left and Top while it is
					// dragged.
					Dispatcher.Invoke(() =>
					{
						var dim = InitializeDimensions(spinForeverTargetRef);
						SetSize(dim);
					});
					break;
			}

			return IntPtr.Zero;
		}

		public bool IsSpinning()
		{
			return isSpinning;
		}

		/// <summary>
		/// Top border thickness from the XAML, truncated to int; InitializeDimensions keeps the
		/// frame this far inside the screen edges.
		/// </summary>
		int GetThickness()
		{
			return (int)AnimatedBorder.BorderThickness.Top;
		}

		/// <summary>
		/// Picks the screen whose top-left corner is nearest to (left, top) by summed horizontal
		/// and vertical distance, and on a tie the earlier screen in AllScreens wins. With screens
		/// at (0,0) and (1920,0), the point (2000,100) scores 2100 and 180, so the second screen is
		/// chosen.
		/// </summary>
		System.Windows.Forms.Screen GetTargetScreen(int left, int top)
		{
			int minDists = int.MaxValue;
			System.Windows.Forms.Screen targetScreen = System.Windows.Forms.Screen.AllScreens[0];
			foreach (var screen in System.Windows.Forms.Screen.AllScreens)
			{
				var dist = Math.Abs(screen.Bounds.Left - left) + Math.Abs(screen.Bounds.Top - top);
				if (dist < minDists)
				{
					minDists = dist;
					targetScreen = screen;
				}
			}
			return targetScreen;
		}

		/// <summary>
		/// Clamps left and top to at least the chosen screen's edge plus the border thickness, and
		/// right and bottom to at most the opposite edge minus it. Width and height come from the
		/// unclamped bounds. With thickness 4, a left of 0 on a screen starting at 0 becomes 4,
		/// while the width stays right minus left.
		/// </summary>
		Dimensions InitializeDimensions(int left, int right, int top, int bottom)
		{
			Dimensions dim = new Dimensions();

			var screen = GetTargetScreen(left, top);

			dim.left = Math.Max(screen.Bounds.Left + GetThickness(), left);
			dim.right = Math.Min(screen.Bounds.Right - GetThickness(), right);
			dim.top = Math.Max(screen.Bounds.Top + GetThickness(), top);
			dim.bottom = Math.Min(screen.Bounds.Bottom - GetThickness(), bottom);

			dim.width = Math.Abs(right - left);
			dim.height = Math.Abs(bottom - top);

			return dim;
		}

		/// <summary>
		/// Insets the target's rectangle by BORDER_THICKNESS on the left, right and bottom, and
		/// moves the top up by three. A target at Left 100 with Width 800 gives left 104 and right
		/// 896.
		/// </summary>
		Dimensions InitializeDimensions(System.Windows.Window target)
		{
			var left = (int)(target.Left) + BORDER_THICKNESS;
			var right = (int)(target.Left + target.Width - BORDER_THICKNESS);
			var top = (int)(target.Top) - BORDER_THICKNESS+1;
			var bottom = (int)(target.Top + target.Height - BORDER_THICKNESS);

			return InitializeDimensions(left, right, top, bottom);
		}

		/// <summary>
		/// Runs wholly on the dispatcher thread and blocks it for about SHRINK_FRAMES times
		/// SHRINK_PAUSE_MS before hiding the window.
		/// </summary>
		public void PlayShrink(int left, int right, int top, int bottom, Palette palette = Palette.Rainbow)
		{
			Dimensions dim = InitializeDimensions(left, right, top, bottom);

			Dispatcher.Invoke(() =>
			{
				// Integer steps: a width of 720 gives 20 pixels of move and 40 of shrink per
				// frame, so the frame stays centred as it narrows. A small rectangle can give
				// steps of zero.
				var shrinkSpeedX = dim.width / 2 / SHRINK_FRAMES;
				var shrinkSpeedY = dim.height / 2 / SHRINK_FRAMES;

				var lengthStepX = dim.width / SHRINK_FRAMES;
				var lengthStepY = dim.height / SHRINK_FRAMES;

				// Lower bound on width and height, which keeps one border thickness of space
				// between opposite sides.
				int minSize = GetThickness() * 3;

				// Must come first, because the loop computes each frame from the window's current
				// Left, Top, Width and Height.
				ShowInitialShrinkFrame(dim, palette);

				for (int i = 0; i < SHRINK_FRAMES; ++i)
				{

					dim.left = (int)Left + shrinkSpeedX;
					dim.top = (int)Top + shrinkSpeedY;

					dim.width = (int)Math.Max(minSize, Width - lengthStepX);
					dim.height = (int)Math.Max(minSize, Height - lengthStepY);

					SetSize(dim);

					SpinColors();

					// Lets each frame render before the next one.
					Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
					Thread.Sleep(SHRINK_PAUSE_MS);
				}

				StopShowing();
			});
		}

		void ShowInitialShrinkFrame(Dimensions dim, Palette palette)
		{
			Show();
			Activate();
			SetBorderRadius(null);
			ApplyPalette(palette);
			SetSize(dim);
		}

		void StopShowing()
		{
			var dim = new Dimensions(0);

			ApplyPalette(Palette.Transparent);
			SetSize(dim);

			Hide();
		}

		/// <summary>
		/// Shows the frame around target and keeps it there until StopSpin is called.
		/// </summary>
		public void SpinForever(Window target, Palette palette = Palette.Rainbow, int? borderRadius = null)
		{
			ApplyPalette(palette);
			spinForeverPalete = palette;
			spinForeverTargetRef = target;

			SetBorderRadius(borderRadius);
			InitWindowMovementHook();
			SpinForeverInterior();
		}

		void SetBorderRadius(int? borderRadius)
		{
			AnimatedBorder.CornerRadius = new CornerRadius(borderRadius ?? DEFAULT_WIN_11_CORNER_RADIUS);
		}

		/// <summary>
		/// The first placement and Show run synchronously on the dispatcher, so the frame is
		/// visible when SpinForever returns; the loop then runs on a new thread.
		/// </summary>
		void SpinForeverInterior()
		{
			isSpinning = true;

			Dispatcher.Invoke(() =>
			{
				var dim = InitializeDimensions(spinForeverTargetRef);
				SetSize(dim);

				Show();
				Activate();
			});

			var thread = new Thread(() =>
			{
				while (isSpinning)
				{
					Dispatcher.Invoke(() =>
					{
						var dim = InitializeDimensions(spinForeverTargetRef);
						SetSize(dim);

						SpinColors();
					});

					Thread.Sleep(SPIN_PAUSE_MS);
				}

				// Once the flag is cleared, the window is reset and hidden on the dispatcher
				// thread.
				Dispatcher.Invoke(() => StopShowing());
			});

			thread.Start();
		}

		/// <summary>
		/// Makes the frame transparent at once, because the spin thread may stay paused for up to
		/// SPIN_PAUSE_MS before it sees the cleared flag and hides the window.
		/// </summary>
		public void StopSpin()
		{
			Dispatcher.Invoke(() => ApplyPalette(Palette.Transparent));
			isSpinning = false;
		}

		void SetSize(Dimensions dim)
		{
			this.Left = dim.left;
			this.Width = dim.width;

			this.Top = dim.top;
			this.Height = dim.height;
		}

		/// <summary>
		/// Advances all eleven gradient stop offsets by the same amount, which shifts the colors
		/// around the border.
		/// </summary>
		void SpinColors()
		{
			GradientRed.Offset = IncrementColorOffset(GradientRed.Offset);
			GradientOrange.Offset = IncrementColorOffset(GradientOrange.Offset);
			GradientYellow.Offset = IncrementColorOffset(GradientYellow.Offset);
			GradientLime.Offset = IncrementColorOffset(GradientLime.Offset);
			GradientGreen.Offset = IncrementColorOffset(GradientGreen.Offset);
			GradientTurquoise.Offset = IncrementColorOffset(GradientTurquoise.Offset);
			GradientCyan.Offset = IncrementColorOffset(GradientCyan.Offset);
			GradientBlue.Offset = IncrementColorOffset(GradientBlue.Offset);
			GradientPurple.Offset = IncrementColorOffset(GradientPurple.Offset);
			GradientFuchsia.Offset = IncrementColorOffset(GradientFuchsia.Offset);
			GradientPink.Offset = IncrementColorOffset(GradientPink.Offset);
		}

		/// <summary>
		/// Adds COLOR_OFFSET and wraps to 0 once the result reaches 0.99. Starting from 0, the
		/// tenth call gives about 1.0 and wraps, so one cycle takes ten calls; 0.85 becomes 0.95
		/// and stays there.
		/// </summary>
		double IncrementColorOffset(double offset)
		{
			offset += COLOR_OFFSET;
			if (offset >= 0.99)
			{
				return 0;
			}
			return offset;
		}

		/// <summary>
		/// Sets only the colors of the eleven stops and leaves their offsets where SpinColors moved
		/// them. ElvoVex fills the stops with shades of blue whatever their names.
		/// </summary>
		void ApplyPalette(Palette palette)
		{
			switch (palette)
			{
				case Palette.Transparent:
					GradientRed.Color = Colors.Transparent;
					GradientOrange.Color = Colors.Transparent;
					GradientYellow.Color = Colors.Transparent;
					GradientLime.Color = Colors.Transparent;
					GradientGreen.Color = Colors.Transparent;
					GradientTurquoise.Color = Colors.Transparent;
					GradientCyan.Color = Colors.Transparent;
					GradientBlue.Color = Colors.Transparent;
					GradientPurple.Color = Colors.Transparent;
					GradientFuchsia.Color = Colors.Transparent;
					GradientPink.Color = Colors.Transparent;
					break;
				case Palette.Rainbow:
					GradientRed.Color = Colors.Red;
					GradientOrange.Color = Colors.Orange;
					GradientYellow.Color = Colors.Yellow;
					GradientLime.Color = Colors.GreenYellow;
					GradientGreen.Color = Colors.Green;
					GradientTurquoise.Color = Colors.MediumTurquoise;
					GradientCyan.Color = Colors.Cyan;
					GradientBlue.Color = Colors.Blue;
					GradientPurple.Color = Colors.Purple;
					GradientFuchsia.Color = Colors.Fuchsia;
					GradientPink.Color = Colors.DeepPink;
					break;
				case Palette.ElvoVex:
					GradientRed.Color = Colors.DeepSkyBlue;
					GradientOrange.Color = Colors.DodgerBlue;
					GradientYellow.Color = Colors.Blue;
					GradientLime.Color = Colors.MediumBlue;
					GradientGreen.Color = Colors.Blue;
					GradientTurquoise.Color = Colors.DodgerBlue;
					GradientCyan.Color = Colors.DeepSkyBlue;
					GradientBlue.Color = Colors.LightSkyBlue;
					GradientPurple.Color = Colors.SkyBlue;
					GradientFuchsia.Color = Colors.LightSkyBlue;
					GradientPink.Color = Colors.DeepSkyBlue;
					break;
			}
		}
	}
}
