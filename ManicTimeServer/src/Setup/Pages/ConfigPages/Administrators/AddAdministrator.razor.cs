/*
 * Blazor page at /addAdmin that grants server administrator rights and lists the current
 * administrators. On initialization it loads the English translation and the existing
 * administrator names. It then chooses one of two forms from the web.authentication.type setting
 * and the operating system: a Windows form with a current-user button and a username field, or an
 * email and password form. Both buttons lead to AddDbAdmin, which checks the license seat limit
 * and may ask the browser for confirmation. It then calls the security service for the configured
 * authentication type and turns the result into cleared fields or a translated error. IsLoading
 * and CancellationTokenSource are shared two-way with the surrounding SettingsLayout.
 */
using Oblatix.ManicTime.Server.Security.SecurityTypes;
using Oblatix.ManicTime.Server.Setup.ErrorMessageHandling;
using Oblatix.ManicTime.Server.Setup.Pages.Layouts;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;
using Microsoft.Extensions.Configuration;
using System.Threading;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using System;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.JSInterop;
using Oblatix.ManicTime.Server.TranslationServices;

namespace Oblatix.ManicTime.Server.Setup.Pages.ConfigPages.Administrators
{
    [Route("/addAdmin")]
    public class AddAdministrator : ComponentBase
    {
        [Inject] public ISetupDatabaseServiceProvider SetupDatabaseServiceProvider { get; set; }
        [Inject] public ILogger<AddAdministrator> Logger { get; set; }
        [Inject] public TranslationService TranslationService { get; set; }
        [Inject] public SettingsFileUpdater SettingsFileUpdater { get; set; }
        [Inject] public SetupAdministrationService SetupAdministrationService { get; set; }
        [Inject] public IObserver<LoadingContextChanged> LoadingTextObserver { get; set; }  
        [Inject] public IJSRuntime JsRuntime { get; set; }
        
        /// <summary>
        /// Starts as an empty array, so the textarea joins to an empty string before the first load
        /// or when loading is skipped.
        /// </summary>
        public string[] Administrators = Array.Empty<string>();

        /// <summary>
        /// Stays null until the translation loads, which is why the page's lookups use the
        /// null-conditional operator.
        /// </summary>
        public Translation Translation;
        public string Username;
        public string Email;
        public string Password;
        public string ConfirmPassword;
        /// <summary>
        /// Set by IsFormValid and cleared after a successful add, so red borders and the mismatch
        /// message appear only after a submit attempt.
        /// </summary>
        public bool WasFormValidated;
        public bool IsLoading;
        /// <summary>
        /// Created in OnInitializedAsync. The layout can replace it through
        /// CancellationTokenSourceChanged. AddDbAdmin and the failure path of AddCurrentAsAdmin
        /// also replace it when needed, so each call uses whichever instance is current.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource;
        public string ErrorMessage;
        /// <summary>
        /// True only when the authentication setting is missing or "Windows" and the process runs
        /// on Windows. It selects which form BuildLayoutContent renders.
        /// </summary>
        public bool IsWindowsAuthentication;
        
        protected override async Task OnInitializedAsync()
        {
            // Later steps resolve services from this provider, so when it isn't initialized
            // nothing is loaded and the page renders with its default field values.
            if (SetupDatabaseServiceProvider.IsInitialized.Equals(false)) return;

            IsLoading = true;
            // Renders the loading state before the awaits below, so the layout can show it while
            // the data loads.
            await InvokeAsync(StateHasChanged);
            CancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Always the English translation, whatever the browser language.
                Translation = await TranslationService.GetTranslationWithoutInvoice("en", CancellationToken.None);
                await SetExistingAdministrators();
                // A missing setting counts as Windows. For example, "Windows" on Linux gives false
                // and shows the email form; a null setting on Windows gives true.
                IsWindowsAuthentication = SettingsFileUpdater.GetSnapshot()
                        .Get<string>("web.authentication.type") is null or "Windows"
                    && OperatingSystem.IsWindows();
            }
            catch (Exception e)
            {
                // If the translation load itself failed, Translation is still null at this point.
                ErrorMessage = e.GetMessage(Translation);
                Logger.LogError(e, e.Message);
            }
            finally
            {
                // IsLoading is cleared here without a StateHasChanged call, because Blazor renders
                // again once OnInitializedAsync completes.
                await base.OnInitializedAsync();
                IsLoading = false;
            }
        }

        /// <summary>
        /// Called during initialization and again after each successful add, so the textarea
        /// reflects the new administrator.
        /// </summary>
        private async Task SetExistingAdministrators()
        {
            Administrators = await SetupAdministrationService.GetAdministratorsAsync(CancellationTokenSource.Token);
        } 

        /// <summary>
        /// Handler for the add button in both forms. It shows the "creating admin" loading text,
        /// validates the form, and submits the entered user name. Errors go into ErrorMessage. The
        /// finally block clears loading and renders again, even when validation fails and the
        /// method returns early.
        /// </summary>
        private async Task AddAdmin()
        {
            LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
            
            IsLoading = true;
            await InvokeAsync(StateHasChanged);
            
            try 
            {
                // An invalid form returns here. WasFormValidated is now true, so the next render
                // marks the empty or mismatched fields.
                if (!IsFormValid()) return;

                await AddDbAdmin(Username ?? Email);
            }
            catch (Exception e)
            {
                ErrorMessage = e.GetMessage(Translation);
                Logger.LogError(e, e.Message);
            }
            finally 
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Handler for the Windows "current user" button. It skips form validation and passes a
        /// null username to AddDbAdmin, leaving the choice of user to the security service's
        /// AddAdministratorAsync.
        /// </summary>
        private async Task AddCurrentAsAdmin()
        {
            LoadingTextObserver.OnNext(new LoadingContextChanged(Translation?.Mapper.GetValueOrDefault("setup.creatingAdmin")));
            
            IsLoading = true;
            await InvokeAsync(StateHasChanged);
            
            try
            {
                await AddDbAdmin(null);
            }
            catch (Exception e)
            {
                // A fresh token source after a failure means the next attempt does not start with
                // a source that was already cancelled.
                CancellationTokenSource = new CancellationTokenSource();
                ErrorMessage = e.GetMessage(Translation);
                Logger.LogError(e, e.Message);
            }
            finally
            {
                IsLoading = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Shared by both handlers. It first enforces the seat-limit confirmation, then asks the
        /// security service to add the administrator and maps the result onto the page's state.
        /// Exceptions are left for the caller to turn into ErrorMessage.
        /// </summary>
        private async Task AddDbAdmin(string username)
        {
            if (await IsUserCountOverLicenseLimitAsync())
            {
                // The browser's confirm dialog returns false when the user cancels. In that case
                // nothing is added and no error is shown.
                var result = await JsRuntime.InvokeAsync<bool>("confirm", Translation?.Mapper.GetValueOrDefault("setup.addedUserWillBeArchived"));

                if (!result) return;
            }
            
            // A cancelled source would make the add call below stop at once, so it is replaced
            // before its token is used.
            if (CancellationTokenSource.IsCancellationRequested) CancellationTokenSource = new CancellationTokenSource();

            // The security service is created on each call from the current settings snapshot, so
            // it follows the authentication type in the settings file at that moment. Password is
            // whatever the field holds, which is null in the Windows form.
            var addAdministratorResult = await SetupDatabaseServiceProvider.GetRequiredService<SecurityServiceFactory>()
                .Create(SettingsFileUpdater.GetSnapshot().GetAuthenticationType()).AddAdministratorAsync(username, Password, CancellationTokenSource.Token);
                
            switch (addAdministratorResult)
            {
                // Success clears all inputs and the validation flag, so no red borders remain. It
                // then reloads the administrator list.
                case AddAdministratorResult.Created:
                    Username = null;
                    Email = null;
                    Password = null;
                    ConfirmPassword = null;
                    WasFormValidated = false;
                    ErrorMessage = null;
                    await SetExistingAdministrators();
                    break;
                case AddAdministratorResult.NotFound:
                    ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.userNotFound");
                    break;
                // An invalid username is reported with the email-validation text.
                case AddAdministratorResult.InvalidUsername:
                    ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidEmail");
                    break;
                case AddAdministratorResult.InvalidPassword:
                    ErrorMessage = Translation?.Mapper.GetValueOrDefault("setup.invalidPassword");
                    break;
                // Any other result value throws. The calling handler catches it and shows it
                // through GetMessage.
                default:
                    throw new ArgumentOutOfRangeException(nameof(addAdministratorResult));
            }
        }

        /// <summary>
        /// In Windows mode a non-empty Username is enough. Otherwise Email, Password and
        /// ConfirmPassword must all be non-empty and equal; for example, Password "x" with
        /// ConfirmPassword "y" gives false.
        /// </summary>
        bool IsFormValid()
        {
            WasFormValidated = true;
            return (IsWindowsAuthentication && !string.IsNullOrEmpty(Username)) || (!string.IsNullOrEmpty(Email) && !string.IsNullOrEmpty(Password) && !string.IsNullOrEmpty(ConfirmPassword) && Password == ConfirmPassword);
        }
        
        /// <summary>
        /// Counts users who are not archived against the license seat limit. The check runs before
        /// the add, so "greater than or equal" means the new user would go over the limit.
        /// </summary>
        public async Task<bool> IsUserCountOverLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            var license = SetupDatabaseServiceProvider.GetRequiredService<LicenseProvider>().ResolveLicense();
            
            var users = await SetupDatabaseServiceProvider.GetRequiredService<IUserDatabase>()
                .GetAsync(UserDatabaseQuery.All with { IncludeArchived = false}, cancellationToken).ConfigureAwait(false);

            // With no license the limit is 1. For example, one active user and no license gives 1
            // >= 1, which is true, so the confirmation is shown.
            return users.Length >= (license?.Terms.SeatLimit ?? 1);
        }

        /// <summary>
        /// Wraps the form in SettingsLayout and passes the loading flag and token source along with
        /// callbacks, so the layout can write both back. The sequence numbers are fixed constants,
        /// which Blazor's diffing depends on.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SettingsLayout>(0);
            builder.AddAttribute(1, "Title", Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
            builder.AddAttribute(2, "ShowOkCancelButtons", false);
            builder.AddAttribute(3, "BackUrl", Urls.Index());
            builder.AddAttribute(4, "IsLoading", IsLoading);
            builder.AddAttribute(5, "IsLoadingChanged", EventCallback.Factory.Create<bool>(this, value => IsLoading = value));
            builder.AddAttribute(6, "CancellationTokenSource", CancellationTokenSource);
            builder.AddAttribute(7, "CancellationTokenSourceChanged",
                EventCallback.Factory.Create<CancellationTokenSource>(this, value => CancellationTokenSource = value));
            // The page body is supplied as the layout's ChildContent through BuildLayoutContent.
            builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildLayoutContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders one of the two forms, chosen by IsWindowsAuthentication, followed in both cases
        /// by the read-only list of existing administrators.
        /// </summary>
        private void BuildLayoutContent(RenderTreeBuilder content)
        {
            if (IsWindowsAuthentication)
            {
                content.OpenElement(9, "div");
                content.AddAttribute(10, "class", "row offset-3");
                content.OpenElement(11, "button");
                content.AddAttribute(12, "class", "col-5 btn btn-reports");
                content.AddAttribute(13, "style", "width: 300px;");
                // Adds the signed-in user directly, without going through IsFormValid.
                content.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCurrentAsAdmin));
                content.AddContent(15, Translation?.Mapper.GetValueOrDefault("setup.currentUserAsAdmin"));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(16, "\r\n        ");
                // This heading is fixed English markup, not a translation lookup.
                content.AddMarkupContent(17, "<div class=\"row offset-3 my-2\"><p class=\"m-0 p-0\">Add other user:</p></div>\r\n        ");

                content.OpenElement(18, "div");
                content.AddAttribute(19, "class", "row align-items-center ps-2 mb-3");
                content.OpenElement(20, "label");
                content.AddAttribute(21, "class", "col-3");
                content.AddAttribute(22, "for", "username");
                content.AddContent(23, Translation?.Mapper.GetValueOrDefault("administration.users.username"));
                content.CloseElement();
                content.AddMarkupContent(24, "\r\n            ");
                content.OpenElement(25, "input");
                content.AddAttribute(26, "type", "text");
                content.AddAttribute(27, "id", "username");
                content.AddAttribute(28, "class", "form-control settings-input col-5");
                content.AddAttribute(29, "autocomplete", "off");
                // The border turns red only when the field is empty after a submit attempt.
                content.AddAttribute(30, "style", string.IsNullOrEmpty(Username) && WasFormValidated ? "border-color: red;" : "");
                content.AddAttribute(31, "value", BindConverter.FormatValue(Username));
                // Binds on change, so Username is updated when the input loses focus, not on every
                // keystroke.
                content.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => Username = value, Username));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.AddMarkupContent(33, "\r\n            ");
                content.OpenElement(34, "button");
                content.AddAttribute(35, "class", "col-5 settings-input btn btn-reports ms-3");
                content.AddAttribute(36, "style", "width: 300px;");
                content.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
                content.AddContent(38, Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(39, "\r\n        ");

                content.OpenElement(40, "div");
                content.AddAttribute(41, "class", "col-5 offset-3 ps-2");
                content.OpenElement(42, "p");
                content.AddAttribute(43, "class", "text-danger");
                // An empty or null ErrorMessage leaves the paragraph empty.
                content.AddContent(44, ErrorMessage);
                content.CloseElement();
                content.CloseElement();
            }
            else
            {
                content.OpenElement(45, "div");
                content.AddAttribute(46, "class", "row align-items-center ps-2 mb-3");
                content.OpenElement(47, "label");
                content.AddAttribute(48, "class", "col-3");
                content.AddAttribute(49, "for", "email");
                content.AddContent(50, Translation?.Mapper.GetValueOrDefault("emailAddress"));
                content.CloseElement();
                content.AddMarkupContent(51, "\r\n            ");
                content.OpenElement(52, "input");
                content.AddAttribute(53, "type", "text");
                content.AddAttribute(54, "name", "a");
                content.AddAttribute(55, "id", "email");
                content.AddAttribute(56, "class", "form-control settings-input col-5");
                // The new-password hint discourages the browser from filling saved credentials
                // into the email field.
                content.AddAttribute(57, "autocomplete", "new-password");
                content.AddAttribute(58, "style", string.IsNullOrEmpty(Email) && WasFormValidated ? "border-color: red;" : "");
                content.AddAttribute(59, "value", BindConverter.FormatValue(Email));
                content.AddAttribute(60, "onchange", EventCallback.Factory.CreateBinder(this, value => Email = value, Email));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(61, "\r\n        ");

                // One style is shared by both password inputs. They are red when, after a submit,
                // the confirmation is empty or differs; for example, Password "a" with
                // ConfirmPassword "b" marks both fields.
                var passwordStyle = (string.IsNullOrEmpty(ConfirmPassword) || Password != ConfirmPassword) && WasFormValidated
                    ? "border-color: red;"
                    : "";

                content.OpenElement(62, "div");
                content.AddAttribute(63, "class", "row align-items-center ps-2 mb-3");
                content.OpenElement(64, "label");
                content.AddAttribute(65, "class", "col-3");
                content.AddAttribute(66, "for", "pass");
                content.AddContent(67, Translation?.Mapper.GetValueOrDefault("password"));
                content.CloseElement();
                content.AddMarkupContent(68, "\r\n            ");
                content.OpenElement(69, "input");
                content.AddAttribute(70, "type", "password");
                content.AddAttribute(71, "name", "k");
                content.AddAttribute(72, "id", "pass");
                content.AddAttribute(73, "class", "form-control settings-input password-input col-5");
                content.AddAttribute(74, "style", passwordStyle);
                content.AddAttribute(75, "autocomplete", "new-password");
                content.AddAttribute(76, "value", BindConverter.FormatValue(Password));
                content.AddAttribute(77, "onchange", EventCallback.Factory.CreateBinder(this, value => Password = value, Password));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(78, "\r\n        ");

                content.OpenElement(79, "div");
                content.AddAttribute(80, "class", "row align-items-center ps-2 mb-2");
                content.OpenElement(81, "label");
                content.AddAttribute(82, "class", "col-3");
                content.AddAttribute(83, "for", "confirmPass");
                content.AddContent(84, Translation?.Mapper.GetValueOrDefault("setup.confirmPassword"));
                content.CloseElement();
                content.AddMarkupContent(85, "\r\n            ");
                content.OpenElement(86, "input");
                content.AddAttribute(87, "type", "password");
                content.AddAttribute(88, "name", "b");
                content.AddAttribute(89, "id", "confirmPass");
                content.AddAttribute(90, "class", "form-control settings-input password-input col-5");
                content.AddAttribute(91, "style", passwordStyle);
                content.AddAttribute(92, "autocomplete", "new-password");
                content.AddAttribute(93, "value", BindConverter.FormatValue(ConfirmPassword));
                content.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, value => ConfirmPassword = value, ConfirmPassword));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                // This message appears only for a mismatch, not for empty fields.
                if (Password != ConfirmPassword && WasFormValidated)
                {
                    content.OpenElement(95, "p");
                    content.AddAttribute(96, "class", "text-danger offset-3 p-0");
                    content.AddContent(97, Translation?.Mapper.GetValueOrDefault("setup.passwordsMustMatch"));
                    content.CloseElement();
                }
                content.CloseElement();
                content.AddMarkupContent(98, "\r\n        ");

                content.OpenElement(99, "div");
                content.AddAttribute(100, "class", "row mb-3 offset-3");
                content.OpenElement(101, "div");
                content.AddAttribute(102, "class", "col-5 p-0");
                // The checkbox calls a global showPassword script function in the browser, outside
                // Blazor's event handling.
                content.AddMarkupContent(103, "<input type=\"checkbox\" onclick=\"showPassword()\" id=\"showPass\">\r\n                ");
                content.OpenElement(104, "label");
                content.AddAttribute(105, "for", "showPass");
                content.AddContent(106, Translation?.Mapper.GetValueOrDefault("showPassword"));
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(107, "\r\n        ");

                content.OpenElement(108, "div");
                content.AddAttribute(109, "class", "col-5 offset-3 ps-2");
                content.OpenElement(110, "p");
                content.AddAttribute(111, "class", "text-danger");
                content.AddContent(112, ErrorMessage);
                content.CloseElement();
                content.CloseElement();
                content.AddMarkupContent(113, "\r\n        ");

                content.OpenElement(114, "div");
                content.AddAttribute(115, "class", "row offset-3 mb-3");
                content.OpenElement(116, "button");
                content.AddAttribute(117, "class", "col-5 btn btn-reports");
                content.AddAttribute(118, "style", "width: 300px;");
                content.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAdmin));
                content.AddContent(120, Translation?.Mapper.GetValueOrDefault("setup.addAdminTitle"));
                content.CloseElement();
                content.CloseElement();
            }

            // Shared by both forms: the administrator names are shown one per line in a disabled
            // textarea.
            content.AddMarkupContent(121, "<br>\r\n    ");
            content.OpenElement(122, "p");
            content.AddAttribute(123, "class", "ps-2");
            content.AddContent(124, Translation?.Mapper.GetValueOrDefault("setup.existingAdmins"));
            content.AddContent(125, ":");
            content.CloseElement();
            content.AddMarkupContent(126, "\r\n    ");
            content.OpenElement(127, "textarea");
            content.AddAttribute(128, "rows", "10");
            content.AddAttribute(129, "class", "w-100 py-2 px-3");
            content.AddAttribute(130, "disabled", "disabled");
            content.AddContent(131, string.Join("\n", Administrators));
            content.CloseElement();
        }
    }
}
