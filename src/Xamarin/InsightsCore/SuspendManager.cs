/*
 * Turns the current window's visibility changes into a backgrounded flag and raises an event only
 * when that flag actually flips.
 */
using System;
using Windows.UI.Core;
using Windows.UI.Xaml;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Xamarin.InsightsCore {
	internal class SuspendManager
	{
		public bool IsBackgrounded;

		public SuspendManager()
		{
			Window.Current.CoreWindow.VisibilityChanged += (sender, args) => EmitBackgroundChange(!args.Visible);
		}

		public event EventHandler<BackgroundedChangedEventArgs> BackgroundedChanged;

		private void EmitBackgroundChange(bool state) {
			// Unchanged reports are dropped; the flag starts false, so a first visible report
			// raises nothing.
			if (state == IsBackgrounded) {
				return;
			}

			IsBackgrounded = state;
			if (BackgroundedChanged != null) {
				try {
					BackgroundedChanged(this, new BackgroundedChangedEventArgs(IsBackgrounded));
				} catch(NullReferenceException) {
				}
			}
		}
	}
}
