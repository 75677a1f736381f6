/*
 * Enumerations that name the authentication screens, the three device proof kinds and the customer
 * production contract choices.
 */
namespace RenriRio.Wpf.Authentication;

public enum AuthenticationScreen { SignIn, CreateAccount, VerifyEmail, EmailVerified, ForgotPassword, ResetEmailSent, ResetPassword, PasswordUpdated }
public enum DeviceProofKind { Activate, Proof, Refresh }

public enum CustomerProductionContractSelection
{
    UnconfiguredCustomerProduction,
    CustomerProductionV1,
    CustomerInternalAcceptanceV1
}
