/*
 * Adapts an IAppearance object for WPF binding. Each property reads and writes the wrapped Data
 * directly, converting between System.Drawing colors and WPF media colors, and between the stored
 * horizontal alignment and its bool and TextAlignment views. Setters compare before writing, so an
 * unchanged value raises no notification. Background and border colors set here are collected in a
 * static recent-colors list shared by every instance. A command assigns a random background, a
 * matching border and a readable foreground.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using System.Windows.Media;
using GalaSoft.MvvmLight.CommandWpf;
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using TextAlignment = System.Windows.TextAlignment;

namespace UI.Wpf.ViewModel
{
    public class AppearanceViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing store for RecentColors, created on first read. Because it is static, every
        /// appearance view model adds to and shows the same list.
        /// </summary>
        private static ObservableCollection<Color> _recentColors;
        public AppearanceViewModel(IAppearance appearance) => Data = appearance;

        /// <summary>
        /// Font sizes offered for selection; the FontSize setter accepts any int, not just these.
        /// </summary>
        public ObservableCollection<int> AvailableFontSizes { get; } = new ObservableCollection<int>(new[]
            { 5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30 });

        private ICommand _randomAppearanceCommand;
        /// <summary>
        /// Created on first read and then cached. The border is a brightness-modified copy of the
        /// random background. The foreground is black unless the background's HSL lightness is
        /// below 0.4, in which case it is white: lightness 0.3 gives white and 0.6 gives black.
        /// </summary>
        public ICommand RandomAppearanceCommand => _randomAppearanceCommand ?? (_randomAppearanceCommand =
                                                       new RelayCommand(() =>
                                                       {
                                                           var b = DrawUtils.GetRandomColor(.2, .9);
                                                           var b1 = RGBHSL.ModifyBrightness(b, .55);
                                                           var f = System.Drawing.Color.Black;
                                                           var l = RGBHSL.RGB_to_HSL(b).L;
                                                           if (l < .4) f = System.Drawing.Color.White;

                                                           // Only the RGB parts of the System.Drawing colors
                                                           // are copied, so all three results are opaque. Going
                                                           // through the properties raises notifications and
                                                           // adds background and border to RecentColors.
                                                           Background = Color.FromRgb(b.R, b.G, b.B);
                                                           BorderColor = Color.FromRgb(b1.R, b1.G, b1.B);
                                                           Foreground = Color.FromRgb(f.R, f.G, f.B);
                                                       }));

        public static ObservableCollection<Color> RecentColors =>
            _recentColors ?? (_recentColors = new ObservableCollection<Color>());

        /// <summary>
        /// Inserts at index 0, so the newest color comes first. Fully transparent colors and colors
        /// already in the list are skipped, and an existing entry is not moved to the front.
        /// </summary>
        private void AddToRecentColors(Color value)
        {
            if (value.A > 0 && RecentColors.All(c => c != value)) RecentColors?.Insert(0, value);
        }

        /// <summary>
        /// All four alignment properties derive from Data.HorizontalAlignment, so a change made
        /// through any one of them must notify all four for bound controls to stay consistent.
        /// </summary>
        private void RaiseAlignmentPropertyChanged()
        {
            RaisePropertyChanged(() => IsLeftJustified);
            RaisePropertyChanged(() => IsCenterJustified);
            RaisePropertyChanged(() => IsRightJustified);
            RaisePropertyChanged(() => TextAlignment);
        }

        /// <summary>
        /// Converts the stored System.Drawing color to a WPF color with alpha kept, so a
        /// transparent background survives the round trip.
        /// </summary>
        public Color Background
        {
            get =>
                Color.FromArgb(Data.BackgroundColor.A, Data.BackgroundColor.R, Data.BackgroundColor.G,
                    Data.BackgroundColor.B);
            set
            {
                // Comparing first keeps an unchanged value from raising events or touching
                // RecentColors.
                if (Background != value)
                {
                    Data.BackgroundColor = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);
                    RaisePropertyChanged(() => Background);
                    // IsBackgroundTransparent is computed from the alpha just written, so it must
                    // be announced again.
                    RaisePropertyChanged(() => IsBackgroundTransparent);

                    AddToRecentColors(value);
                }
            }
        }

        public Color BorderColor
        {
            get => Color.FromArgb(Data.BorderColor.A, Data.BorderColor.R, Data.BorderColor.G, Data.BorderColor.B);
            set
            {
                if (BorderColor != value)
                {
                    Data.BorderColor = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);
                    RaisePropertyChanged(() => BorderColor);
                    RaisePropertyChanged(() => IsBorderTransparent);

                    AddToRecentColors(value);
                }
            }
        }

        public BorderThicknessType BorderThickness
        {
            get => Data.BorderThickness;
            set
            {
                if (Data.BorderThickness == value) return;
                Data.BorderThickness = value;
                RaisePropertyChanged(() => BorderThickness);
            }
        }

        /// <summary>
        /// The wrapped appearance. Properties keep no copies of their own, so changes made to it
        /// directly are not announced by this view model.
        /// </summary>
        public IAppearance Data { get; }

        public string FontName
        {
            get => Data.FontName;
            set
            {
                if (Data.FontName == value) return;
                Data.FontName = value;
                RaisePropertyChanged(() => FontName);
            }
        }

        public int FontSize
        {
            get => Data.FontSize;
            set
            {
                if (Data.FontSize == value) return;
                Data.FontSize = value;
                RaisePropertyChanged(() => FontSize);
            }
        }

        /// <summary>
        /// Unlike Background and BorderColor, alpha is dropped on read and the setter stores an
        /// opaque color. Foreground is therefore never transparent, and it is never added to
        /// RecentColors.
        /// </summary>
        public Color Foreground
        {
            get => Color.FromRgb(Data.ForeColor.R, Data.ForeColor.G, Data.ForeColor.B);
            set
            {
                if (Foreground != value)
                {
                    Data.ForeColor = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
                    RaisePropertyChanged(() => Foreground);
                }
            }
        }

        /// <summary>
        /// True only for alpha zero; a partly transparent background counts as not transparent.
        /// </summary>
        public bool IsBackgroundTransparent => Data.BackgroundColor.A == 0;

        public bool IsBold
        {
            get => Data.IsBold;
            set
            {
                if (Data.IsBold == value) return;
                Data.IsBold = value;
                RaisePropertyChanged(() => IsBold);
            }
        }

        public bool IsBorderTransparent => Data.BorderColor.A == 0;

        /// <summary>
        /// The assigned value is compared but not stored. Any assignment that differs from the
        /// current state makes Center the alignment, so only assigning true has a meaningful
        /// effect.
        /// </summary>
        public bool IsCenterJustified
        {
            get => Data.HorizontalAlignment == HorizontalAlignment.Center;
            set
            {
                if (IsCenterJustified == value) return;
                Data.HorizontalAlignment = HorizontalAlignment.Center;
                RaiseAlignmentPropertyChanged();
            }
        }

        public bool IsItalicized
        {
            get => Data.IsItalic;
            set
            {
                if (Data.IsItalic == value) return;
                Data.IsItalic = value;
                RaisePropertyChanged(() => IsItalicized);
            }
        }

        /// <summary>
        /// Same pattern as IsCenterJustified, selecting Left.
        /// </summary>
        public bool IsLeftJustified
        {
            get => Data.HorizontalAlignment == HorizontalAlignment.Left;
            set
            {
                if (IsLeftJustified == value) return;
                Data.HorizontalAlignment = HorizontalAlignment.Left;
                RaiseAlignmentPropertyChanged();
            }
        }

        public bool IsRightJustified
        {
            get => Data.HorizontalAlignment == HorizontalAlignment.Right;
            set
            {
                if (IsRightJustified == value) return;
                Data.HorizontalAlignment = HorizontalAlignment.Right;
                RaiseAlignmentPropertyChanged();
            }
        }

        public bool IsUnderlined
        {
            get => Data.IsUnderline;
            set
            {
                if (Data.IsUnderline == value) return;
                Data.IsUnderline = value;
                RaisePropertyChanged(() => IsUnderlined);
            }
        }

        /// <summary>
        /// Any stored alignment other than Left, Center or Right reads as Left.
        /// </summary>
        public TextAlignment TextAlignment
        {
            get
            {
                switch (Data.HorizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                        return TextAlignment.Left;
                    case HorizontalAlignment.Center:
                        return TextAlignment.Center;
                    case HorizontalAlignment.Right:
                        return TextAlignment.Right;
                    default:
                        return TextAlignment.Left;
                }
            }
            set
            {
                if (TextAlignment != value)
                {
                    // WPF values with no stored counterpart, such as Justify, are stored as Left.
                    // Assigning Justify while left-aligned therefore leaves the data as it was but
                    // still raises the notifications.
                    switch (value)
                    {
                        case TextAlignment.Left:
                            Data.HorizontalAlignment = HorizontalAlignment.Left;
                            break;
                        case TextAlignment.Center:
                            Data.HorizontalAlignment = HorizontalAlignment.Center;
                            break;
                        case TextAlignment.Right:
                            Data.HorizontalAlignment = HorizontalAlignment.Right;
                            break;
                        default:
                            Data.HorizontalAlignment = HorizontalAlignment.Left;
                            break;
                    }

                    RaiseAlignmentPropertyChanged();
                }
            }
        }
    }
}
