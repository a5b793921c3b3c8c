using System;

namespace ElteRel.Core
{
    /// <summary>
    /// One required module in the modpack list, with the badge that says what it needs.
    /// </summary>
    public sealed class RequiredModuleRow
    {
        public string Title { get; init; } = "";
        public string Subtitle { get; init; } = "";
        public string BadgeText { get; init; } = "";
        public bool IsReady { get; init; }
    }

    /// <summary>
    /// An optional module the user may tick for the launch. A tick or a favourite calls `changed`,
    /// so the choice is saved at once.
    /// </summary>
    public sealed class LaunchModChoice : Observable
    {
        private readonly Action _changed;
        private bool _selected;
        private bool _favourite;

        public LaunchModChoice(string id, string display, bool required, bool selected, bool favourite, int order, Action changed)
        {
            Id = id;
            Display = display;
            Required = required;
            _selected = selected;
            _favourite = favourite;
            Order = order;
            _changed = changed;
        }

        public string Id { get; }
        public string Display { get; }
        public bool Required { get; }
        public int Order { get; }

        public bool Selected
        {
            get => _selected;
            set
            {
                if (Set(ref _selected, value))
                    _changed();
            }
        }

        public bool Favourite
        {
            get => _favourite;
            set
            {
                if (Set(ref _favourite, value))
                    _changed();
            }
        }
    }
}
