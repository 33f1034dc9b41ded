/*
 * Exposes one IAppearance object to WPF bindings. It converts its System.Drawing colors to and
 * from System.Windows.Media colors, and its horizontal alignment to and from both a WPF
 * TextAlignment and three justification flags. Every setter writes straight into Data and then
 * raises change notifications, including for derived properties such as the transparency flags, so
 * bound controls stay in step. Colors set through Background or BorderColor are added to a static
 * recent-colors list shared by all instances. The random appearance command goes through the same
 * setters, so it causes the same notifications and recent-color updates as a direct edit.
 */
using Pribedex.PrintableCal.Common;
using Pribedex.PrintableCal.Interfaces;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Input;
using System.Windows.Media;
using TextAlignment = System.Windows.TextAlignment;

namespace UI.Wpf.ViewModel
{
    public class AppearanceViewModel : BaseViewModel
    {
        /// <summary>
        /// Static and lazily created by RecentColors, so every instance adds to and shows the same
        /// list for the life of the process.
        /// </summary>
        private static ObservableCollection<Color> _recentColors;
        private ICommand _randomAppearanceCommand;        

        /// <summary>
        /// Fixed choices offered for FontSize; the FontSize setter does not check against this
        /// list, so Data can hold a size not shown here.
        /// </summary>
        public ObservableCollection<int> AvailableFontSizes { get; } = new ObservableCollection<int>
        {
            5, 6, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 30
        };

        public AppearanceViewModel(IAppearance appearance)
        {
            // Data is the only store: the view model keeps no copies, so changes made to the
            // IAppearance elsewhere show up on the next read, but without a change notification.
            Data = appearance;
        }

        public static ObservableCollection<Color> RecentColors
        {
            get { return _recentColors ?? (_recentColors = new ObservableCollection<Color>()); }
        }


        public Color Background
        {
            // Built field by field because the two Color types differ; alpha is carried over, so a
            // zero-alpha background reads as transparent.
            get { return Color.FromArgb(Data.BackgroundColor.A, Data.BackgroundColor.R, Data.BackgroundColor.G, Data.BackgroundColor.B); }
            set
            {
                // Comparing against the converted current value skips the write and the
                // notifications when the same color is assigned again.
                if(Background != value)
                {
                    Data.BackgroundColor = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);
                    RaisePropertyChanged();
                    // IsBackgroundTransparent is computed from the alpha, so it has to be
                    // announced by hand whenever this color changes.
                    RaisePropertyChanged(() => IsBackgroundTransparent);
                    AddToRecentColors(value);
                }
            }
        }

        public Color BorderColor
        {
            get { return Color.FromArgb(Data.BorderColor.A, Data.BorderColor.R, Data.BorderColor.G, Data.BorderColor.B); }
            set
            {
                if(BorderColor != value)
                {
                    Data.BorderColor = System.Drawing.Color.FromArgb(value.A, value.R, value.G, value.B);
                    RaisePropertyChanged();
                    RaisePropertyChanged(() => IsBorderTransparent);
                    AddToRecentColors(value);
                }
            }
        }

        public BorderThicknessType BorderThickness
        {
            get { return Data.BorderThickness; }
            set
            {
                if(Data.BorderThickness != value)
                {
                    Data.BorderThickness = value;
                    RaisePropertyChanged();
                }
            }
        }

        public IAppearance Data { get; }

        public string FontName
        {
            get { return Data.FontName; }
            set
            {
                if(Data.FontName != value)
                {
                    Data.FontName = value;
                    RaisePropertyChanged();
                }
            }
        }

        public int FontSize
        {
            get { return Data.FontSize; }
            set
            {
                if(Data.FontSize != value)
                {
                    Data.FontSize = value;
                    RaisePropertyChanged();
                }
            }
        }

        public Color Foreground
        {
            // Alpha is ignored both ways: FromRgb reads the color as fully opaque and the setter
            // stores an opaque color, so Foreground never carries transparency and is never added
            // to the recent colors.
            get { return Color.FromRgb(Data.ForeColor.R, Data.ForeColor.G, Data.ForeColor.B); }
            set
            {
                if(Foreground != value)
                {
                    Data.ForeColor = System.Drawing.Color.FromArgb(value.R, value.G, value.B);
                    RaisePropertyChanged();
                }
            }
        }

        public bool IsBackgroundTransparent
        {
            get { return Data.BackgroundColor.A == 0; }
        }

        public bool IsBold
        {
            get { return Data.IsBold; }
            set
            {
                if(Data.IsBold != value)
                {
                    Data.IsBold = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool IsBorderTransparent
        {
            get { return Data.BorderColor.A == 0; }
        }

        /// <summary>
        /// Each justification flag reads true only for its own alignment; a change goes through
        /// RaiseAlignmentPropertyChanged so the other two flags and TextAlignment refresh together.
        /// </summary>
        public bool IsCenterJustified
        {
            get { return Data.HorizontalAlignment == HorizontalAlignment.Center; }
            set
            {
                if(IsCenterJustified != value)
                {
                    Data.HorizontalAlignment = HorizontalAlignment.Center;
                    RaiseAlignmentPropertyChanged();
                }
            }
        }

        public bool IsItalicized
        {
            get { return Data.IsItalic; }
            set
            {
                if(Data.IsItalic != value)
                {
                    Data.IsItalic = value;
                    RaisePropertyChanged();
                }
            }
        }

        public bool IsLeftJustified
        {
            get { return Data.HorizontalAlignment == HorizontalAlignment.Left; }
            set
            {
                if(IsLeftJustified != value)
                {
                    Data.HorizontalAlignment = HorizontalAlignment.Left;
                    RaiseAlignmentPropertyChanged();
                }
            }
        }

        public bool IsRightJustified
        {
            get { return Data.HorizontalAlignment == HorizontalAlignment.Right; }
            set
            {
                if(IsRightJustified != value)
                {
                    Data.HorizontalAlignment = HorizontalAlignment.Right;
                    RaiseAlignmentPropertyChanged();
                }
            }
        }

        public bool IsUnderlined
        {
            get { return Data.IsUnderline; }
            set
            {
                if(Data.IsUnderline != value)
                {
                    Data.IsUnderline = value;
                    RaisePropertyChanged();
                }
            }
        }

        public ICommand RandomAppearanceCommand
        {
            get
            {
                // Created once and cached, so bindings always get the same command instance.
                return _randomAppearanceCommand ?? (_randomAppearanceCommand = new GalaSoft.MvvmLight.CommandWpf.RelayCommand(() =>
                {
                    // The border is derived from the background by a brightness change, and the
                    // text color is chosen from the background's HSL lightness: for example, an L
                    // of 0.3 gives white text and 0.5 gives black.
                    System.Drawing.Color background = DrawUtils.GetRandomColor(0.2, 0.9);
                    System.Drawing.Color border = RGBHSL.ModifyBrightness(background, 0.55);
                    System.Drawing.Color foreColor = System.Drawing.Color.Black;
                    if(RGBHSL.RGB_to_HSL(background).L < 0.4)
                    {
                        foreColor = System.Drawing.Color.White;
                    }
                    // FromRgb makes all three colors fully opaque, so a transparent background
                    // becomes opaque. Assigning through the properties raises the usual
                    // notifications and records the background and border in RecentColors.
                    Background = System.Windows.Media.Color.FromRgb(background.R, background.G, background.B);
                    BorderColor = System.Windows.Media.Color.FromRgb(border.R, border.G, border.B);
                    Foreground = System.Windows.Media.Color.FromRgb(foreColor.R, foreColor.G, foreColor.B);
                }));
            }
        }

        public TextAlignment TextAlignment
        {
            get
            {
                switch(Data.HorizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                        return TextAlignment.Left;
                    case HorizontalAlignment.Center:
                        return TextAlignment.Center;
                    case HorizontalAlignment.Right:
                        return TextAlignment.Right;
                }
                return TextAlignment.Left;
            }
            set
            {
                if(TextAlignment != value)
                {
                    switch(value)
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
                        // Justify, and any other value, is stored as Left, so reading back gives
                        // Left rather than the value just set.
                        default:
                            Data.HorizontalAlignment = HorizontalAlignment.Left;
                            break;
                    }
                    RaiseAlignmentPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Inserts at the front so the newest color comes first; zero-alpha colors and colors
        /// already in the list are skipped, so the list holds no duplicates or transparent entries.
        /// </summary>
        private void AddToRecentColors(Color value)
        {
            if((value.A > 0) && RecentColors.All(c => c != value))
            {
                RecentColors?.Insert(0, value);
            }
        }

        /// <summary>
        /// All four alignment views are raised at once because one stored HorizontalAlignment
        /// drives them all; raising only the changed one would leave the previously selected flag
        /// showing true.
        /// </summary>
        private void RaiseAlignmentPropertyChanged()
        {
            RaisePropertyChanged(() => IsLeftJustified);
            RaisePropertyChanged(() => IsCenterJustified);
            RaisePropertyChanged(() => IsRightJustified);
            RaisePropertyChanged(() => TextAlignment);
        }
    }
}
