/*
 * Shows five icon-font glyphs, with the first Value of them filled. Value lives in a dependency
 * property limited to 0 to 5. Each change repaints the glyphs, raises ValueChanged and notifies an
 * existing automation peer. Hovering previews a rating by painting _hover instead, without
 * changing Value. Mouse clicks, keys and the automation peer, which presents the control as a
 * slider, all set the rating through Value.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalsaLin.Shell
{
    /// <summary>A five-star row: click or use the keyboard to set 1-5. 0 = no rating.</summary>
    internal sealed class StarRating : Border
    {
        public const int Max = 5;
        const string Filled = "\uE735", Outline = "\uE734";

        /// <summary>
        /// The validate callback makes SetValue throw an ArgumentException for values outside 0 to
        /// 5. The changed callback fires only when the value really differs.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int), typeof(StarRating),
            new FrameworkPropertyMetadata(0, (d, e) => ((StarRating)d).Changed((int)e.OldValue, (int)e.NewValue)),
            value => value is int rating && rating is >= 0 and <= 5);

        /// <summary>1-5, or 0 when the image has no rating. Setting it fires ValueChanged.</summary>
        public int Value
        {
            get => (int)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public event EventHandler? ValueChanged;

        /// <summary>
        /// Star count under the mouse; 0 means no hover, and Value is painted instead.
        /// </summary>
        int _hover;
        readonly TextBlock[] _stars = new TextBlock[Max];

        public StarRating()
        {
            Focusable = true;
            FocusVisualStyle = null;
            Background = System.Windows.Media.Brushes.Transparent;
            BorderThickness = new Thickness(2);
            BorderBrush = System.Windows.Media.Brushes.Transparent;
            CornerRadius = new CornerRadius(4);
            Padding = new Thickness(2);
            HorizontalAlignment = HorizontalAlignment.Left;
            Cursor = Cursors.Hand;

            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            for (var index = 0; index < Max; index++)
            {
                // This per-iteration copy gives each handler its own star count rather than the
                // shared loop index.
                var stars = index + 1;
                var star = new TextBlock
                {
                    FontSize = 26, Padding = new Thickness(3, 2, 3, 2),
                    Background = System.Windows.Media.Brushes.Transparent
                };
                star.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
                star.MouseEnter += (_, _) => Hover(stars);
                // Marking the event handled stops the button-up event from bubbling any further.
                star.MouseLeftButtonUp += (_, e) =>
                {
                    Value = stars;
                    Focus();
                    e.Handled = true;
                };
                _stars[index] = star;
                panel.Children.Add(star);
            }
            MouseLeave += (_, _) => Hover(0);
            MouseLeftButtonDown += (_, _) => Focus();
            GotKeyboardFocus += (_, _) => ShowFocus(true);
            LostKeyboardFocus += (_, _) => ShowFocus(false);
            Child = panel;
            Paint();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Arrows step within 1 to 5, so the keyboard can never clear the rating to 0. From 0,
            // both Left and Right give 1, because Math.Max(1, -1) = 1 and Math.Min(5, Math.Max(1,
            // 1)) = 1. Right at 5 stays at 5.
            int? rating = e.Key switch
            {
                >= Key.D1 and <= Key.D5 => (int)e.Key - (int)Key.D1 + 1,
                >= Key.NumPad1 and <= Key.NumPad5 => (int)e.Key - (int)Key.NumPad1 + 1,
                Key.Left or Key.Down => Math.Max(1, Value - 1),
                Key.Right or Key.Up => Math.Min(Max, Math.Max(1, Value + 1)),
                Key.Home => 1,
                Key.End => Max,
                _ => null
            };
            if (rating.HasValue)
            {
                Value = rating.GetValueOrDefault();
                // Only recognized keys are marked handled; other keys stay unhandled for the base
                // class and parents.
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new StarRatingPeer(this);

        void Changed(int old, int value)
        {
            Paint();
            ValueChanged?.Invoke(this, EventArgs.Empty);
            // FromElement returns a peer only when one has already been created, so no event is
            // raised when no automation client is listening.
            if (UIElementAutomationPeer.FromElement(this) is StarRatingPeer peer)
            {
                peer.RaisePropertyChangedEvent(
                    RangeValuePatternIdentifiers.ValueProperty,
                    (double)old,
                    (double)value);
            }
        }

        void Hover(int stars)
        {
            _hover = stars;
            Paint();
        }

        void Paint()
        {
            // Hover takes priority, so hovering the second star over a rating of 4 shows 2 filled
            // stars until the mouse leaves.
            var display = _hover > 0 ? _hover : Value;
            for (var index = 0; index < Max; index++)
            {
                var filled = index < display;
                _stars[index].Text = filled ? Filled : Outline;
                _stars[index].SetResourceReference(TextBlock.ForegroundProperty,
                    filled ? "AccentFillColorDefaultBrush" : "TextFillColorSecondaryBrush");
            }
        }

        void ShowFocus(bool focused)
        {
            // The focus border shows only when focus arrived from the keyboard; mouse focus leaves
            // it transparent.
            if (focused && System.Windows.Input.InputManager.Current.MostRecentInputDevice
                is System.Windows.Input.KeyboardDevice)
                SetResourceReference(BorderBrushProperty, "TextFillColorPrimaryBrush");
            else
                BorderBrush = System.Windows.Media.Brushes.Transparent;
        }

        sealed class StarRatingPeer(StarRating owner)
            : FrameworkElementAutomationPeer(owner), IRangeValueProvider
        {
            StarRating Rating => (StarRating)Owner;

            protected override string GetClassNameCore() => nameof(StarRating);
            protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
            protected override bool IsKeyboardFocusableCore() => true;

            public override object? GetPattern(PatternInterface pattern) =>
                pattern == PatternInterface.RangeValue ? this : base.GetPattern(pattern);

            public double Value => Rating.Value;
            /// <summary>
            /// Minimum reports 0 so an unrated control is in range, but SetValue still rejects
            /// anything below 1.
            /// </summary>
            public double Minimum => 0;
            public double Maximum => Max;
            public double SmallChange => 1;
            public double LargeChange => 1;
            public bool IsReadOnly => !Rating.IsEnabled;

            public void SetValue(double value)
            {
                if (!Rating.IsEnabled) throw new ElementNotEnabledException();
                // Values are checked before rounding. So 0.5 is rejected, while 4.6 rounds to 5,
                // and 2.5 rounds to 2 under the default round-half-to-even mode.
                if (value is < 1 or > Max) throw new ArgumentOutOfRangeException(nameof(value));
                Rating.Value = (int)Math.Round(value);
            }
        }
    }
}
