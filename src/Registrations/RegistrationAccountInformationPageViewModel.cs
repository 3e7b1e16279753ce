/*
 * Runs the account-information step of a registration. LoadAsync fetches the registration, moves
 * it to the current user id when that changed, and redirects through NavigationException when the
 * registration is completed or has an empty item list. It then loads the medical-credential
 * choices and prefills the form from the stored customer and referral. SaveAsync runs checks in a
 * fixed order, stops at the first failure and sets a flag for the page, then sends the customer,
 * password and referral commands one after another. Each command carries the id and ETag of the
 * current Registration, and each response replaces Registration, so the next command uses the
 * fresh ETag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using Bratalor.Central.Cloud.Domain.Common.Models;
using Bratalor.Central.Cloud.Domain.Registration.Commands;
using Bratalor.Central.Cloud.Domain.Registration.Commands.Requests;
using Bratalor.Central.Cloud.Domain.Registration.Models;
using Bratalor.Central.Cloud.Domain.Registration.Queries;
using Bratalor.Central.Store.Domain.Common;
using Bratalor.Central.Store.Domain.Common.Exceptions;
using Bratalor.Central.Store.Domain.Common.Extensions;
using Bratalor.Central.Store.Domain.Common.Models;
using Bratalor.Central.Store.Domain.Common.Validators;
using Bratalor.Central.Cloud.Domain.Customer.Queries;
using Bratalor.Central.Cloud.Domain.Customer.Models;
using Bratalor.Central.WebClient.Domain.Customer;
using Bratalor.Central.WebClient.Domain.Registration;
using SyroRix.CloudCore.Domain;
using SyroRix.CloudCore.Domain.Exceptions;

namespace Bratalor.Central.Store.Domain.Registrations
{
    public class RegistrationAccountInformationPageViewModel : BaseViewModel
    {
        private readonly IRegistrationWebClient registrationWebClient;
        private readonly ICustomerWebClient customerWebClient;

        public bool IsSaving { get; private set; }

        /// <summary>
        /// Starts true so no "email taken" state shows before CheckEmailAvailableAsync has
        /// answered; only that method changes it.
        /// </summary>
        public bool IsEmailAvailable { get; private set; } = true;

        public bool IsCheckingEmailAvailablity { get; set; }

        public bool IsReferred { get; set; }

        /// <summary>
        /// Never written by this class; SaveAsync reads it and reports the outcome through
        /// IsValidOrEmptyPhoneNumber.
        /// </summary>
        public bool IsValidPhoneNumber { get; set; } = true;

        /// <summary>
        /// Written only by SaveAsync: false when a non-empty phone fails IsValidPhoneNumber,
        /// otherwise true, so an empty phone passes this particular check.
        /// </summary>
        public bool IsValidOrEmptyPhoneNumber { get; set; } = true;

        public bool IsValidReferralPhoneNumber { get; set; } = true;

        /// <summary>
        /// Written only by SaveAsync for manual referrals: false when ReferralPhone is empty or
        /// IsValidReferralPhoneNumber is false, otherwise true.
        /// </summary>
        public bool IsValidAndNonEmptyReferralPhoneNumber { get; set; } = true;

        /// <summary>
        /// Set to true in PrefillAccountInformation when the loaded registration has no UserId; it
        /// makes a password mandatory in SaveAsync and triggers SavePasswordAsync.
        /// </summary>
        public bool IsNewUser { get; private set; } = false;

        /// <summary>
        /// This flag and the ones below are set to true by SaveAsync when their check stops the
        /// save.
        /// </summary>
        public bool IsPasswordRequired { get; private set; } = false;

        public bool IsGenderRequired { get; private set; } = false;

        public bool IsDateOfBirthRequired { get; private set; } = false;

        public bool MinimumAgeRequired { get; private set; } = false;

        public bool IsMedicalCredentialsRequired { get; private set; } = false;

        public bool IsMedicalCredentialsNameRequired { get; private set; } = false;

        /// <summary>
        /// The id passed to LoadAsync, used to build navigation paths; commands use Registration.Id
        /// instead.
        /// </summary>
        public string RegistrationId { get; private set; } = null;

        /// <summary>
        /// Replaced by every query and command response; its ETag is what the next command sends.
        /// </summary>
        public RegistrationModel Registration { get; private set; } = new RegistrationModel();

        [FieldRequired]
        [EmailAddress]
        public string Email { get; set; } = null;

        [FieldRequired]
        public string FirstName { get; set; } = null;

        [FieldRequired]
        public string LastName { get; set; } = null;

        [FieldRequired]
        public string Phone { get; set; } = null;

        public GenderEnum? Gender { get; set; } = null;

        public DateTime? DateOfBirth { get; set; } = null;

        /// <summary>
        /// Lookaheads require at least 8 characters, a digit, an uppercase and a lowercase letter,
        /// and reject a value starting with '.' or a newline: "Abcdefg1" passes, "abcdefg1" fails
        /// for lack of an uppercase letter. There is no FieldRequired here; SaveAsync demands a
        /// password only for new users.
        /// </summary>
        [StringLength(100, MinimumLength = 8, ErrorMessage = "Password must contain a minimum of 8 Characters.")]
        [RegularExpression(@"(?=^.{8,}$)(?=.*\d)(?![.\n])(?=.*[A-Z])(?=.*[a-z]).*$", ErrorMessage = "Password must meet the criteria listed below.")]
        public string Password { get; set; }

        [Compare(nameof(Password), ErrorMessage = "Password and Confirm Password fields do not match.")]
        public string ConfirmPassword { get; set; }

        public string CurrentTimeZoneId { get; set; }

        /// <summary>
        /// Filled by LoadMedicalCredentialsAsync with the cached list plus a trailing "Other"
        /// entry.
        /// </summary>
        public List<MedicalCredentialModel> MedicalCredentials { get; set; }

        /// <summary>
        /// The selected credential name; the value "Other" means MedicalCredentialsCustomName is
        /// sent as the name instead.
        /// </summary>
        public string MedicalCredentialsName { get; set; } = null;

        public string MedicalCredentialsIssuedBy { get; set; } = null;

        public DateTime? MedicalCredentialsIssuedDate { get; set; } = null;

        public string MedicalCredentialsDocumentNumber { get; set; } = null;

        public string MedicalCredentialsCustomName { get; set; } = null;

        [EmailAddress]
        public string ReferralEmail { get; set; } = null;

        public string ReferralFirstName { get; set; } = null;

        public string ReferralLastName { get; set; } = null;

        public string ReferralPhone { get; set; } = null;

        public string ReferralCode { get; set; } = null;

        public string TermsText { get; set; } = null;

        public bool ShowReferralInformation
        {
            // True only when the product id is not "insights", the product has a referral program,
            // the referral source is Customer (a missing referral counts as Customer), and the
            // promotion does not block referrals (a missing promotion counts as not blocking).
            get => this.Registration.Plan.SoftwareProduct.Id != "insights" &&
                this.Registration.Plan.SoftwareProduct.HasReferralProgram &&
                (this.Registration.Referral?.Source ?? RegistrationReferralSourceEnum.Customer) == RegistrationReferralSourceEnum.Customer &&
                !(this.Registration.Promotion?.Promotion?.BlockReferrals ?? false);
        }

        public string SoftwareProductId
        {
            // Null-conditional chain, so this is null before LoadAsync has filled Registration.
            get => this.Registration?.Plan?.SoftwareProduct?.Id;
        }

        public RegistrationAccountInformationPageViewModel(IRegistrationWebClient registrationWebClient, ICustomerWebClient customerWebClient)
        {
            this.registrationWebClient = registrationWebClient;
            this.customerWebClient = customerWebClient;
            // Loading is on from construction so the page shows its loading state until LoadAsync
            // finishes.
            this.IsLoading = true;
        }

        public async Task LoadAsync(string id, string userId, string timezoneId)
        {
            RequiredStringValidator.Validate(id, nameof(id));

            this.RegistrationId = id;
            this.CurrentTimeZoneId = timezoneId;

            this.IsLoading = true;

            try
            {
                var query = new RegistrationGetByIdQuery()
                {
                    Id = id
                };
                // A null response is replaced by an empty model.
                this.Registration = await this.registrationWebClient.HandleAsync(query) ?? new RegistrationModel();

                // "link_business" or "link_personal" gives "Continue to Terms of Use"; any other
                // id, including null, gives the Terms and Conditions text.
                this.TermsText = this.SoftwareProductId == "link_business" || this.SoftwareProductId == "link_personal" ? "Continue to Terms of Use" : "Continue to Terms and Conditions";

                // Runs before the redirect checks and the prefill so both see the registration
                // returned by the change command. Example: a registration with no UserId opened by
                // user "u1" is moved to "u1", so IsNewUser stays false and no password is asked.
                await this.ChangeRegistrationUserIdAsync(userId);
                this.PreValidateRegistrationState();

                await this.LoadMedicalCredentialsAsync();

                this.PrefillAccountInformation();
            }
            catch (NavigationException ex)
            {
                // Redirects from PreValidateRegistrationState end up here; any other exception
                // propagates after the finally block clears IsLoading.
                this.Navigate(ex.Uri);
            }
            finally
            {
                this.IsLoading = false;
            }
        }

        private void PreValidateRegistrationState()
        {
            // A completed registration skips straight to the success page.
            if (this.Registration.ProcessInfo?.Status == ProcessStatusEnum.Completed)
            {
                throw new NavigationException($"/registrations/{this.RegistrationId}/success");
            }

            // Redirects only when Items is non-null and empty; a null Items makes Any() yield
            // null, which is not false, so no redirect happens.
            if (this.Registration.Items?.Any() == false)
            {
                throw new NavigationException($"/registrations/{this.RegistrationId}/plan");
            }
        }

        private async Task LoadMedicalCredentialsAsync()
        {
            var medicalCredentials = await this.customerWebClient.HandleAsync(new CustomerGetAllMedicalCredentialsFromCacheQuery());
            // ToList builds a new list, so adding "Other" does not touch the returned sequence;
            // "Other" always ends up last.
            this.MedicalCredentials = medicalCredentials.ToList();
            this.MedicalCredentials.Add(new MedicalCredentialModel() { Name = "Other" });
        }

        private void PrefillAccountInformation()
        {
            // Credentials are required when either the plan's library or the software product
            // demands them.
            this.IsMedicalCredentialsRequired = this.Registration.Plan.LibraryRequiresMedicalCredentials || this.Registration.Plan.SoftwareProduct.MedicalCredentialsRequired;

            if (this.Registration.Customer != null)
            {
                this.FirstName = this.Registration.Customer.Name.FirstName;
                this.LastName = this.Registration.Customer.Name.LastName;
                this.Phone = this.Registration.Customer.Phone;

                if (this.Registration.Customer.Gender.HasValue)
                {
                    this.Gender = this.Registration.Customer.Gender.Value;
                }

                if (this.Registration.Customer.DateOfBirth != null)
                {
                    // The stored date parts become a DateTime at midnight with unspecified kind.
                    this.DateOfBirth = new DateTime(this.Registration.Customer.DateOfBirth.Year, this.Registration.Customer.DateOfBirth.Month, this.Registration.Customer.DateOfBirth.Day);
                }

                // Stored credentials are copied only when they are required for this registration.
                if (this.IsMedicalCredentialsRequired && this.Registration.Customer.MedicalCredentials != null)
                {
                    this.MedicalCredentialsName = this.Registration.Customer.MedicalCredentials.Name;
                    this.MedicalCredentialsIssuedBy = this.Registration.Customer.MedicalCredentials.IssuedBy;

                    if (this.Registration.Customer.MedicalCredentials.IssuedDate != null)
                    {
                        this.MedicalCredentialsIssuedDate = new DateTime(this.Registration.Customer.MedicalCredentials.IssuedDate.Year, this.Registration.Customer.MedicalCredentials.IssuedDate.Month, this.Registration.Customer.MedicalCredentials.IssuedDate.Day);
                    }

                    this.MedicalCredentialsDocumentNumber = this.Registration.Customer.MedicalCredentials.DocumentNumber;
                }

            }

            // The registration's user email wins; the customer email is the fallback.
            this.Email = this.Registration.UserEmail ?? this.Registration.Customer?.Email;

            if (this.Registration.Referral != null)
            {
                // Only a Customer-sourced referral marks the form as referred; other sources still
                // prefill the referral fields but set IsReferred to false.
                this.IsReferred = this.Registration.Referral.Source == RegistrationReferralSourceEnum.Customer;

                this.ReferralFirstName = this.Registration.Referral.Name?.FirstName;
                this.ReferralLastName = this.Registration.Referral.Name?.LastName;
                this.ReferralEmail = this.Registration.Referral.Email;
                this.ReferralPhone = this.Registration.Referral.Phone;
                this.ReferralCode = this.Registration.Referral.ReferralCode;
            }

            //check if is new user because of null userId
            //some registration does not require password but we use this to know if we need to create a new user
            if (string.IsNullOrEmpty(this.Registration.UserId))
            {
                this.IsNewUser = true;
            }
        }

        public async Task CheckEmailAvailableAsync()
        {
            if (string.IsNullOrEmpty(this.Email) || !this.Email.IsValidEmail())
            {
                return;
            }

            this.IsCheckingEmailAvailablity = true;

            try
            {
                var query = new RegistrationGetEmailAvailableQuery()
                {
                    Email = this.Email
                };
                var output = await this.registrationWebClient.HandleAsync(query);
                this.IsEmailAvailable = output.Available;
            }
            finally
            {
                // Cleared even when the query throws; the exception still propagates to the
                // caller.
                this.IsCheckingEmailAvailablity = false;
            }
        }

        public async Task ChangeRegistrationUserIdAsync(string userId)
        {
            // Neither the registration nor the caller has a user id, so there is nothing to
            // change.
            if (string.IsNullOrEmpty(this.Registration.UserId) && string.IsNullOrEmpty(userId))
            {
                return;
            }

            // Equals is ordinal and case-sensitive: "ABC" against "abc" still sends a change. A
            // null userId against a stored "u1" also passes here and sends a change with a null
            // UserId.
            if (!string.IsNullOrEmpty(this.Registration.UserId) && this.Registration.UserId.Equals(userId))
            {
                return;
            }

            if (this.Registration.ProcessInfo != null)
            {
                // Completed or pending registrations keep their user id.
                if ((this.Registration.ProcessInfo.Status == ProcessStatusEnum.Completed) ||
                    (this.Registration.ProcessInfo.Status == ProcessStatusEnum.Pending))
                {
                    return;
                }
            }

            var data = new RegistrationChangeUserIdRequest
            {
                UserId = userId,
            };
            // The response replaces Registration, which carries the ETag for later commands.
            var command = new RegistrationCommand<RegistrationChangeUserIdRequest>(new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag), data);
            this.Registration = await this.registrationWebClient.HandleAsync(command);
        }

        public async Task SaveAsync()
        {
            // Each check below returns without sending anything, so only the first failure sets
            // its flag. The phone must be valid only if one was entered.
            if (!string.IsNullOrEmpty(this.Phone) && !this.IsValidPhoneNumber)
            {
                this.IsValidOrEmptyPhoneNumber = false;
                return;
            }
            this.IsValidOrEmptyPhoneNumber = true;

            if (this.IsMedicalCredentialsRequired)
            {
                if (string.IsNullOrEmpty(this.MedicalCredentialsName))
                {
                    this.IsMedicalCredentialsNameRequired = true;
                    return;
                }
                // An "Other" selection also needs a non-blank custom name, because
                // GetMedicalCredentials sends that text as the credential name.
                if (this.MedicalCredentialsName == "Other" && string.IsNullOrWhiteSpace(this.MedicalCredentialsCustomName))
                {
                    return;
                }
            }

            if (this.Registration.Plan.SoftwareProduct.GenderRequired && this.Gender == null)
            {
                this.IsGenderRequired = true;
                return;
            }

            if (this.Registration.Plan.SoftwareProduct.DateOfBirthRequired)
            {
                if (this.DateOfBirth == null)
                {
                    this.IsDateOfBirthRequired = true;
                    return;
                }

                if (this.Registration.Plan.SoftwareProduct.MinimumAge != null)
                {
                    var dateModel = new DateModel
                    {
                        Day = this.DateOfBirth.Value.Day,
                        Month = this.DateOfBirth.Value.Month,
                        Year = this.DateOfBirth.Value.Year
                    };

                    // Example: with MinimumAge 18 and a computed age of 17, MinimumAgeRequired is
                    // set and the save stops.
                    if (AgeCalculator.GetAge(dateModel) < this.Registration.Plan.SoftwareProduct.MinimumAge.Value)
                    {
                        this.MinimumAgeRequired = true;
                        return;
                    }
                }
            }

            // Whitespace-only input counts as a missing password.
            if (this.IsNewUser && string.IsNullOrWhiteSpace(this.Password))
            {
                this.IsPasswordRequired = true;
                return;
            }

            if (this.IsReferred)
            {
                // Code-based referrals need only a non-blank code; manual referrals need a valid,
                // non-empty phone and both names, while the email is optional.
                if (this.Registration.Plan.SoftwareProduct.UseReferralCode)
                {
                    if (string.IsNullOrWhiteSpace(this.ReferralCode))
                    {
                        return;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(this.ReferralPhone) || !this.IsValidReferralPhoneNumber)
                    {
                        this.IsValidAndNonEmptyReferralPhoneNumber = false;
                        return;
                    }
                    this.IsValidAndNonEmptyReferralPhoneNumber = true;

                    if (string.IsNullOrWhiteSpace(this.ReferralFirstName) || string.IsNullOrWhiteSpace(this.ReferralLastName))
                    {
                        return;
                    }
                }
            }

            // Stops before any command is sent when the customer already owns the product.
            if (this.Registration.Customer?.BlockedAlreadyOwnsProduct == true)
            {
                this.ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    Summary = $"There is already an {this.Registration.Plan.SoftwareProduct.Name} account associated with this email address."
                });
                return;
            }

            this.IsSaving = true;

            try
            {
                // Built from the form fields; the date of birth is split into day, month and year,
                // and medical credentials are null unless required.
                var data = new RegistrationChangeCustomerRequest
                {
                    Name = new PersonNameSummaryModel
                    {
                        FirstName = this.FirstName,
                        LastName = this.LastName
                    },
                    Email = this.Email,
                    Phone = this.Phone,
                    DateOfBirth = this.DateOfBirth == null
                        ? null
                        : new DateModel
                        {
                            Day = this.DateOfBirth.Value.Day,
                            Month = this.DateOfBirth.Value.Month,
                            Year = this.DateOfBirth.Value.Year
                        },
                    Gender = this.Gender,
                    TimeZoneId = this.CurrentTimeZoneId,
                    MedicalCredentials = this.GetMedicalCredentials()
                };
                var command = new RegistrationCommand<RegistrationChangeCustomerRequest>(
                    new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag), data);
                // The customer change always goes first; the password and referral commands after
                // it use the ETag from this response.
                this.Registration = await this.registrationWebClient.HandleAsync(command);

                if (this.IsNewUser)
                {
                    await this.SavePasswordAsync();
                }

                if (this.IsReferred)
                {
                    if (this.Registration.Plan.SoftwareProduct.UseReferralCode)
                    {
                        await this.SaveReferralCodeAsync();
                    }
                    else
                    {
                        await this.SaveReferralAsync();
                    }
                }
                else if (this.Registration.Referral != null && this.Registration.Referral.Source == RegistrationReferralSourceEnum.Customer)
                {
                    await this.RemoveReferralAsync();
                }

                // Reached only when every command succeeded. If a later command throws, the
                // commands already sent are not undone here and the page stays on this step.
                this.Navigate($"/registrations/{this.RegistrationId}/agreement");
            }
            catch (OptimisticConcurrencyException ex)
            {
                this.ShowOptimisticConcurrencyMessage(ex);
            }
            catch (InvalidOperationException ex) when (new ExceptionDataReader(ex.Data).HasError("RegistrationAgeRequirement"))
            {
                var minimumAge = new ExceptionDataReader(ex.Data).GetValue<string>("MinimumAge");
                this.ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = $"Your must be {minimumAge} years older to proceed."
                });
            }
            catch (ArgumentException ex) when (new ExceptionDataReader(ex.Data).ContainsKey("InvalidReferralCode"))
            {
                this.ShowNotificationMessage(new NotificationViewModel()
                {
                    Severity = MessageSeverityEnum.Error,
                    LogMessage = ex.ToString(),
                    Summary = "Invalid Referral Code."
                });
            }
            finally
            {
                this.IsSaving = false;
            }
        }

        /// <summary>
        /// Returns null when credentials are not required. Example: selecting "Other" with custom
        /// name "X" gives Name "X" and CustomName true; any listed name is sent as is with
        /// CustomName false.
        /// </summary>
        private CustomerMetadataMedicalCredentialsModel GetMedicalCredentials()
        {
            if (!this.IsMedicalCredentialsRequired)
            {
                return null;
            }

            return new CustomerMetadataMedicalCredentialsModel()
            {
                Name = this.MedicalCredentialsName == "Other" ? this.MedicalCredentialsCustomName : this.MedicalCredentialsName,
                CustomName = this.MedicalCredentialsName == "Other",
                DocumentNumber = this.MedicalCredentialsDocumentNumber,
                IssuedBy = this.MedicalCredentialsIssuedBy,
                IssuedDate = this.MedicalCredentialsIssuedDate == null
                        ? null
                        : new DateModel
                        {
                            Day = this.MedicalCredentialsIssuedDate.Value.Day,
                            Month = this.MedicalCredentialsIssuedDate.Value.Month,
                            Year = this.MedicalCredentialsIssuedDate.Value.Year
                        }
            };
        }

        /// <summary>
        /// Sent only for new users, after the customer change, using the ETag from that response.
        /// </summary>
        private async Task SavePasswordAsync()
        {
            var data = new RegistrationChangePasswordRequest
            {
                Password = this.Password
            };
            var command = new RegistrationCommand<RegistrationChangePasswordRequest>(
                new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag), data);
            this.Registration = await this.registrationWebClient.HandleAsync(command);
        }

        /// <summary>
        /// Sends the manually entered referrer's name, email and phone as a new referral.
        /// </summary>
        private async Task SaveReferralAsync()
        {
            var referral = new RegistrationReferralCreateRequest
            {
                Name = new PersonNameSummaryModel
                {
                    FirstName = this.ReferralFirstName,
                    LastName = this.ReferralLastName
                },
                Email = this.ReferralEmail,
                Phone = this.ReferralPhone
            };

            var data = new RegistrationChangeReferralRequest
            {
                Referral = referral
            };
            var command = new RegistrationCommand<RegistrationChangeReferralRequest>(
                new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag), data);

            this.Registration = await this.registrationWebClient.HandleAsync(command);
        }

        /// <summary>
        /// Sends only the referral code.
        /// </summary>
        private async Task SaveReferralCodeAsync()
        {
            var data = new RegistrationChangeReferralWithReferralCodeRequest
            {
                ReferralCode = this.ReferralCode
            };
            var command = new RegistrationCommand<RegistrationChangeReferralWithReferralCodeRequest>(
                new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag), data);
            this.Registration = await this.registrationWebClient.HandleAsync(command);
        }

        /// <summary>
        /// Sends an empty request; the registration id and ETag identify what to change.
        /// </summary>
        private async Task RemoveReferralAsync()
        {
            var data = new RegistrationRemoveReferralRequest();
            var command = new RegistrationCommand<RegistrationRemoveReferralRequest>(
                new RegistrationIdentifier(this.Registration.Id, this.Registration.ETag), data);

            this.Registration = await this.registrationWebClient.HandleAsync(command);
        }
    }
}
