// Stand-in for DotSpatial.Projections.CoordinateSystemCategory (DotSpatial is not served): a named group
// of known coordinate systems.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DotSpatial.Projections
{
    public class CoordinateSystemCategory
    {
        private readonly List<(string Name, Func<ProjectionInfo> Create)> _systems = new List<(string, Func<ProjectionInfo>)>();

        protected void Add(string name, Func<ProjectionInfo> create)
        {
            _systems.Add((name, create));
        }

        public string[] Names
        {
            get { return _systems.Select(s => s.Name).ToArray(); }
        }

        /// <summary>Null when the category holds no system of that name.</summary>
        public ProjectionInfo GetProjection(string name)
        {
            var found = _systems.FirstOrDefault(s => s.Name == name);
            return found.Create?.Invoke();
        }
    }
}
