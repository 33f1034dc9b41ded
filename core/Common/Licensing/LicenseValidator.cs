using System;

namespace Pribedex.PrintableCal.Common.Licensing
{
    /// <summary>
    /// The licence in force in this process: its edition, whether a trial runs and until when, and
    /// what that allows. It starts at the free edition. Only the licensing code (Data.Licensing),
    /// from what the licence server answered, raises it; anyone may lower it.
    /// </summary>
    public sealed class LicenseValidator
    {
        private LicenseType _granted = LicenseType.Lite;
        private LicenseType _licenseType = LicenseType.Lite;
        private DateTime? _trialExpiration;

        private LicenseValidator()
        {
        }

        public static LicenseValidator Instance { get; } = new LicenseValidator();

        public event EventHandler IsTrialChanged;

        public event EventHandler LicenseTypeChanged;

        /// <summary>True while a trial runs; it ends by itself at TrialExpirationDate.</summary>
        public bool IsTrial => _trialExpiration > DateTime.Now;

        /// <summary>
        /// The edition. Setting it can only lower it to what the licence grants or below: a value
        /// above that throws.
        /// </summary>
        public LicenseType LicenseType
        {
            get { return _licenseType; }
            set
            {
                if (value > _granted)
                    throw new InvalidOperationException("The licence does not grant " + value.GetDescription() + ".");
                SetLicenseType(value);
            }
        }

        /// <summary>
        /// How many calendar sources the output may include: none without a licence, 1 in Lite, 3 in
        /// Basic, 5 in Standard, any number in Premium, Ultimate and a trial.
        /// </summary>
        public int MaxDataSources
        {
            get
            {
                if (IsTrial) return int.MaxValue;
                switch (_licenseType)
                {
                    case LicenseType.None: return 0;
                    case LicenseType.Lite: return 1;
                    case LicenseType.Basic: return 3;
                    case LicenseType.Standard: return 5;
                    default: return int.MaxValue;
                }
            }
        }

        /// <summary>The end of the trial, in local time; DateTime.MinValue when there has been none.</summary>
        public DateTime TrialExpirationDate => _trialExpiration ?? DateTime.MinValue;

        /// <summary>Free features are there for everyone; the others need a paid edition or a running trial.</summary>
        public bool IsFeatureAvailable(FeatureType feature)
        {
            return feature == FeatureType.CustomizeTemplate || IsTrial || _licenseType >= LicenseType.Basic;
        }

        /// <summary>
        /// Puts in force what the licence server granted: an edition, and a trial until the given time
        /// (null for none).
        /// </summary>
        internal void Grant(LicenseType licenseType, DateTime? trialExpiration)
        {
            _granted = licenseType;
            bool wasTrial = IsTrial;
            DateTime? wasExpiration = _trialExpiration;
            _trialExpiration = trialExpiration?.ToLocalTime();
            SetLicenseType(licenseType);
            if (IsTrial != wasTrial || (IsTrial && _trialExpiration != wasExpiration))
                IsTrialChanged?.Invoke(this, EventArgs.Empty);
        }

        private void SetLicenseType(LicenseType value)
        {
            if (_licenseType == value) return;
            _licenseType = value;
            LicenseTypeChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
