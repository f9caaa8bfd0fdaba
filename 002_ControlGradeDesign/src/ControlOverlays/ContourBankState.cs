/*
 * Geometry state carrying a start line and several stop lines, each stored as a list of points.
 */
using ControlLayerManagement.Models;
using System.Collections.Generic;
using System.Windows;

namespace ControlOverlays
{
	public class ContourBankState : GeometryState
	{
		public List<Point> StartLine;

		public List<List<Point>> StopLines;
	}
}
