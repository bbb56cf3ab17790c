using System;
using System.Threading.Tasks;
using JalreZa.Business;
using JalreZa.Business.FieldManager;
using JalreZa.Validation;
using static JalreZa.Validation.CommonRules;
using JalreZa.Security;
using JalreZa.Library.Properties;

namespace JalreZa.Library.Security
{
    /// <summary>
    /// Represents the user identity.
    /// </summary>
    [Serializable]
    public sealed class Identity : BusinessBase<Identity>
    {
        #region Properties

        /// <summary>
        /// Gets a value indicating the identity type.
        /// </summary>
        private static readonly IPropertyInfo<IdentityType> IdentityTypeProperty =
            RegisterProperty<IdentityType>((Identity p) => p.IdentityType, new PropertyMetadata.TrackStatus(false, true, true));
        /// <summary>
        /// Gets or sets a value indicating the identity type.
        /// </summary>
        public IdentityType IdentityType
        {
            get => ReadProperty(IdentityTypeProperty);
            set => SetProperty(IdentityTypeProperty, value);
        }

        /// <summary>
        /// Gets a value indicating the name of the first parameter which is used for authentification.
        /// </summary>
        private static readonly IPropertyInfo<string> FirstParamProperty =
            RegisterProperty<string>((Identity p) => p.FirstParam, new PropertyMetadata.TrackStatus(false, true, true));
        /// <summary>
        /// Gets or sets the value of the first parameter which is used for authentification.
        /// </summary>
        public string FirstParam
        {
            get => ReadProperty(FirstParamProperty);
            set => SetProperty(FirstParamProperty, value);
        }

        /// <summary>
        /// Gets a value indicating the second parameter which is used for authentification.
        /// </summary>
        private static readonly IPropertyInfo<string> SecondParamProperty =
            RegisterProperty<string>((Identity p) => p.SecondParam, new PropertyMetadata.TrackStatus(false, true, true));
        /// <summary>
        /// Gets or sets the value of the second parameter which is used for authentification.
        /// </summary>
        public string SecondParam
        {
            get => ReadProperty(SecondParamProperty);
            set => SetProperty(SecondParamProperty, value);
        }

        /// <summary>
        /// Gets a value indicating if the user will be remembered for future logins.
        /// </summary>
        private static readonly IPropertyInfo<bool> IsPersistentProperty =
            RegisterProperty<bool>((Identity p) => p.IsPersistent, Resources.Identity_IsPersistent, new PropertyMetadata.TrackStatus(false, true, true));
        /// <summary>
        /// Gets or sets a value indicating if the user will be remembered for future logins.
        /// </summary>
        public bool IsPersistent
        {
            get => ReadProperty(IsPersistentProperty);
            set => SetProperty(IsPersistentProperty, value);
        }

        /// <summary>
        /// Gets a value indicating unique branch identifier.
        /// </summary>
        private static readonly IPropertyInfo<int> IDBranchProperty =
            RegisterProperty<int>((Identity p) => p.IDBranch, new PropertyMetadata.TrackStatus(false, true, true));
        /// <summary>
        /// Gets a value indicating unique branch identifier.
        /// </summary>
        public int IDBranch
        {
            get => ReadProperty(IDBranchProperty);
        }

        /// <summary>
        /// Gets a value indicatingthe localized name of the first parameter which is used for authentification.
        /// </summary>
        public string FirstParamName => IdentityType switch
        {
            IdentityType.Credentials => Resources.Identity_Login,
            IdentityType.PIN => Resources.Idenity_PIN,
            IdentityType.EAN => Resources.Identity_EAN,
            _ => string.Empty
        };

        /// <summary>
        /// Gets a value indicatingthe localized name of the second parameter which is used for authentification.
        /// </summary>
        public string SecondParamName => IdentityType switch
        {
            IdentityType.Credentials => Resources.Identity_Password,
            _ => string.Empty
        };

        /// <summary>
        /// Gets a value indicating if the second parameter which is used for authentification is visible.
        /// </summary>
        public bool IsSecondParamVisible => IdentityType switch
        {
            IdentityType.Credentials => true,
            _ => false
        };

        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override void AddBusinessRules()
        {
            // Rule priority 0 runs the required checks before the length checks at priority 1, so
            // an empty value reports "required" rather than a length error.
            ValidationRules.AddRule(ParamRequired, new RuleArgs(FirstParamProperty), 0);
            // Both parameters are capped at 50 characters regardless of identity type.
            ValidationRules.AddRule(StringMaxLength, new MaxLengthRuleArgs(FirstParamProperty, 50), 1);
            ValidationRules.AddRule(ParamRequired, new RuleArgs(SecondParamProperty), 0);
            ValidationRules.AddRule(StringMaxLength, new MaxLengthRuleArgs(SecondParamProperty, 50), 1);
        }

        /// <summary>
        /// Required rule for both parameters. FirstParam is always required; SecondParam is
        /// required only for the identity types listed below, and any other type passes with an
        /// empty value.
        /// </summary>
        static RuleResult ParamRequired(object target, RuleArgs e)
        {
            Identity i = (Identity)target;
            // Starts true so a property name not handled below is treated as satisfied.
            bool condition = true;
            switch (e.PropertyName)
            {
                case nameof(FirstParam):
                    condition = !string.IsNullOrEmpty(i.FirstParam);
                    break;
                case nameof(SecondParam):
                    switch (i.IdentityType)
                    {
                        // PIN and EAN are not in this list, so those logins validate without a
                        // second parameter.
                        case IdentityType.Credentials:
                        case IdentityType.KAS_BON:
                        case IdentityType.App_Manager:
                        case IdentityType.Mobi:
                        case IdentityType.Face_ID:
                            condition = !string.IsNullOrEmpty(i.SecondParam);
                            break;
                    }
                    break;
            }
            if (!condition)
            {
                // The message uses the localized parameter name. For identity types outside
                // FirstParamName or SecondParamName, that name is empty and the message shows no
                // field name.
                string property = e.PropertyName == nameof(FirstParam) ? i.FirstParamName : i.SecondParamName;
                return string.Format(JalreZa.Properties.Resources.ValueRequiredRule, property);
            }
            // Reached only when the rule passes, so this returns the successful result.
            return condition;
        }


        #endregion

        /// <summary>
        /// Create new implementation of <see cref="Identity"/>.
        /// </summary>
        public static Identity New(IdentityType identityType, int idBranch) => new Identity(identityType, idBranch);

        /// <summary>
        /// Creates an instance of the object.
        /// </summary>
        /// <param name="identityType">Type of the user identity.</param>
        /// <param name="idBranch">Unique branch identifier.</param>
        private Identity(IdentityType identityType, int idBranch)
        {
            // LoadProperty stores values without marking the object dirty, so the identity type is
            // in place before the rules read it.
            LoadProperty(IdentityTypeProperty, identityType);
            LoadProperty(IDBranchProperty, idBranch);
            // Rules run at once so IsValid, and therefore CanLogin, starts false until the
            // required parameters are entered.
            CheckRules();
            // A new identity starts clean; only user edits through the setters change that.
            MarkClean();
        }

        /// <summary>
        /// Call this async method to perform login operation.
        /// </summary>
        public async Task<bool> LoginAsync()
        {
            // The busy block keeps IsBusy true for the whole call, so CanLogin returns false while
            // a login is running.
            using (BusyBlock)
            {
                return await Principal.LoginAsync(IdentityType, FirstParam, SecondParam, IDBranch);
            }
        }

        /// <summary>
        /// Gets a boolean value indicating whether login operation can be performed.
        /// </summary>
        public bool CanLogin()
        {
            // Login requires that all rules pass and that no other operation is running on this
            // object.
            return IsValid && !IsBusy;
        }
    }
}
