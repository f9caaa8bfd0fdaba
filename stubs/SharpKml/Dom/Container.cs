// Stand-in for SharpKml.Dom.Container (SharpKml package, not served): a feature that holds other features.
using System;
using System.Collections.Generic;
using System.Xml;

namespace SharpKml.Dom
{
    public abstract class Container : Feature
    {
        private readonly List<Feature> _features = new List<Feature>();

        public void AddFeature(Feature feature)
        {
            if (feature == null)
                throw new ArgumentNullException(nameof(feature));
            _features.Add(feature);
        }

        protected override void WriteContent(XmlWriter writer)
        {
            base.WriteContent(writer);
            foreach (var feature in _features)
                feature.Write(writer);
        }
    }
}
