// Stands in for the JalreZa framework: metadata that a property is registered with.
using JalreZa.Business.FieldManager;

namespace JalreZa.Business
{
    public abstract class PropertyMetadata
    {
        /// <summary>
        /// Whether the behaviour that the metadata type names applies to the property.
        /// </summary>
        internal virtual bool Enabled => true;

        /// <summary>
        /// Whether the behaviour of TMetadata applies to the property; it does unless the property
        /// was registered with a TMetadata that turns it off.
        /// </summary>
        internal static bool IsEnabled<TMetadata>(IPropertyInfo property) where TMetadata : PropertyMetadata
        {
            return property.GetMetadata<TMetadata>()?.Enabled ?? true;
        }

        /// <summary>
        /// Whether the property is loaded from fetched rows (FetchValues, DataMapper.GetMappings).
        /// </summary>
        public sealed class Fetch : PropertyMetadata
        {
            public Fetch(bool fetch)
            {
                IsFetched = fetch;
            }

            public bool IsFetched { get; }

            internal override bool Enabled => IsFetched;
        }

        /// <summary>
        /// Which status a change of the property tracks. A property registered without it tracks
        /// dirtiness and validity.
        /// </summary>
        public sealed class TrackStatus : PropertyMetadata
        {
            public TrackStatus(bool trackNew, bool trackDirty, bool trackValid)
            {
                TrackNew = trackNew;
                TrackDirty = trackDirty;
                TrackValid = trackValid;
            }

            /// <summary>
            /// Whether a change marks the object new; no property of the library asks for it.
            /// </summary>
            public bool TrackNew { get; }

            /// <summary>
            /// Whether a change marks the object changed.
            /// </summary>
            public bool TrackDirty { get; }

            /// <summary>
            /// Whether a change checks the object's rules again.
            /// </summary>
            public bool TrackValid { get; }
        }
    }
}
