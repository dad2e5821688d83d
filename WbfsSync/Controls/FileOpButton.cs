/*
 * Defines a WPF button that carries one extra string dependency property, Message0, which bindings
 * and styles can set and read.
 */
using System.Windows;
using System.Windows.Controls;

namespace WbfsSync.Controls {
	public class FileOpButton : Button {
		public static readonly DependencyProperty Message0Property = DependencyProperty.Register("Message0", typeof(string), typeof(FileOpButton));

		static FileOpButton() {
			// Makes WPF look up a theme style keyed to FileOpButton rather than reuse the plain
			// Button style.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(FileOpButton), new FrameworkPropertyMetadata(typeof(FileOpButton)));
		}

		public string Message0 {
			get { return (string)GetValue(Message0Property); }
			set { SetValue(Message0Property, value); }
		}
	}
}
