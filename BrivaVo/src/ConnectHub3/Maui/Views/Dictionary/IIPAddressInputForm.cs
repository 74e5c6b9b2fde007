/*
 * Contract for an IP address entry view built from dot-separated segments. It exposes the address
 * and read-only state, the sizes of the form, dots and segments, and whether the first segment
 * takes focus.
 */
using System.Net;
using Microsoft.Maui;

namespace BrivaVo.ConnectHub3.Maui.Views.Dictionary
{
	public interface IIPAddressInputForm : IView
	{
		public IPAddress IPAddress {
			get; set;
		}

		public bool IsReadOnly {
			get; set;
		}

		public double FormSize {
			get; set;
		}

		public double DotSize {
			get; set;
		}

		public double SegmentFontSize {
			get; set;
		}

		public double SegmentHeight {
			get; set;
		}

		public double SegmentWidth {
			get; set;
		}

		public double SegmentPadding {
			get; set;
		}

		public bool IsFocusedFirstSegment {
			get; set;
		}
	}
}
