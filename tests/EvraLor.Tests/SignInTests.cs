/*
 * Walks through every way into the app. It covers the first start, choosing a language, trial use,
 * email and password with registration by mailed code, and registration with a Smule ID. It also
 * covers password reset and sign-in with the phone's Google or Facebook account. Each test begins
 * with a fresh start, reads the screen text returned by scripted taps and typing, then checks what
 * was stored on the phone or in the customer record. A code is read from the mail only when
 * needed, so each code step must follow the request that mailed it.
 */
using Xunit;

namespace EvraLor.Tests;

public class SignInTests : PhoneTest
{
    [Fact]
    public void FirstStartSignsInAndASavedEmailOpensTheMainPage()
    {
        Assert.Contains("=== Sign in ===", Start());
        // Trial skips sign-in and goes straight to Settings.
        Assert.Contains("=== Settings ===", Do("tap Trial"));

        // Starting again before a Smule ID is saved opens Settings rather than Sign in. The shared
        // sign-in call then lands on the Channel tab.
        Assert.Contains("=== Settings ===", Start());
        Assert.Contains("tabs: *Channel* | Favorites | Search", SignedIn());
    }

    [Fact]
    public void PickingALanguageChangesTheTextsAndCarriesIntoTheApp()
    {
        Start();
        // The picker relabels the page at once, and the choice carries to the email page. Bahasa
        // Melayu is stored as the code "ms".
        Assert.Contains("[Se connecter avec Google]", Do("pick PickerLanguages Français - French"));
        Assert.Contains("=== Se connecter avec e-mail et mot de passe ===", Do("tap btnSignInWithEmailAndPassword"));
        Assert.Contains("=== Log masuk dengan e-mel dan kata laluan ===", Do("tap lblBack", "pick PickerLanguages Bahasa Melayu", "tap btnSignInWithEmailAndPassword"));
        Assert.Equal("ms", (string)StoredSettings()["Language"]);

        var register = Do("tap lblBack", "tap btnRegister", "pick PickerLanguages Deutsch - German");
        // On the register page the change also reaches placeholders, so the empty Smule ID field
        // shows its German hint.
        Assert.Contains("txtSmuleID: \"\" (Smule-Benutzername)", register);
        Assert.Contains("Schon registriert? Hier anmelden", register);
    }

    [Fact]
    public void TrialSignsInAsAGuestUntilTenDownloads()
    {
        Start();
        Do("tap Trial", "type txtSmuleID melody_rose");
        // A trial account's main page offers Register in its toolbar, which leads back to Sign in.
        Assert.Contains("toolbar: [Register]  [Settings]", Do("tap Save"));
        Assert.Contains("=== Sign in ===", Do("tap Register"));

        // With nine downloads counted, the next one is the tenth and stays .m4a. The options popup
        // then shows MP3 conversion off and disabled, and offers Register.
        SignedIn(downloads: 9, trial: true);
        Do("download 1");
        Assert.True(File.Exists(Path.Combine(Storage, "Download", "Silver Tide_610052.m4a")), "the tenth download is not converted to MP3");
        var options = Do("tap Settings");
        Assert.Contains("[off](disabled)  Convert songs to MP3", options);
        Assert.Contains("[Register]  [Close]", options);
        Assert.Contains("=== Sign in ===", Do("tap btnRegister"));
    }

    [Fact]
    public void EmailSignInChecksTheEntriesAndRegistersAnUnknownEmailByCode()
    {
        Start();
        Do("tap Sign in with email and password");
        // Checks run in order: an empty field, then a malformed address, then a 5-character
        // password against the 6-character minimum. Each alert needs OK before retyping.
        Assert.Contains("Required field", Do("tap btnSaveSetup"));
        Assert.Contains("The email address is not valid.", Do("answer OK", "type txtEmail not-an-email", "tap btnSaveSetup"));
        Assert.Contains("at least 6 characters", Do("answer OK", "type txtEmail new@mail.example", "type txtPassword 12345", "tap btnSaveSetup"));

        // An unknown address with a valid password asks for a code. The code 0000 is refused, and
        // the mailed code completes registration and opens Settings.
        Assert.Contains("txtRegistrationCode", Do("answer OK", "type txtPassword secret1", "tap btnSaveSetup"));
        Assert.Contains("The registration code is wrong.", Do("type txtRegistrationCode 0000", "tap Continue"));
        Assert.Contains("=== Settings ===", Do("answer OK", "type txtRegistrationCode " + MailedCode(), "tap Continue"));
        Do("type txtSmuleID melody_rose", "tap Save");

        // After logout the address is checked against the registered password: a wrong one is
        // refused, and the right one opens the channel.
        Do("menu", "tap Logout", "tap Sign in with email and password", "type txtEmail new@mail.example", "type txtPassword wrong-password");
        Assert.Contains("The password is wrong.", Do("tap btnSaveSetup"));
        Assert.Contains("=== melody_rose ===", Do("answer OK", "type txtPassword secret1", "tap btnSaveSetup"));
    }

    [Fact]
    public void RegistrationChecksTheSmuleIdAndRegistersByCode()
    {
        Start();
        Do("tap btnRegister", "type txtEmail fan@mail.example", "type txtPassword secret1");
        Assert.Contains("Required field", Do("tap btnSaveSetup"));
        // The Smule ID must name an account the back end knows. A valid one asks for a code, and
        // once that is confirmed the app opens that channel and saves the ID to the customer
        // record.
        Assert.Contains("Please enter a valid Smule username.", Do("answer OK", "type txtSmuleID nobody_here", "tap btnSaveSetup"));

        Assert.Contains("txtRegistrationCode", Do("answer OK", "type txtSmuleID echo_vale", "tap btnSaveSetup"));
        var main = Do("type txtRegistrationCode " + MailedCode(), "tap Continue");
        Assert.Contains("=== echo_vale ===", main);
        Assert.Equal("echo_vale", (string)Customer("fan@mail.example")["SmuleID"]);
    }

    [Fact]
    public void ForgottenPasswordIsResetByMailedCode()
    {
        Start();
        Do("tap Sign in with email and password", "type txtEmail nobody@mail.example");
        // Reset is refused for an address that has no customer.
        Assert.Contains("This email address is not registered.", Do("tap Forgot your password? Reset it here"));

        // Registers an account first, so the reset has a customer to mail a code to.
        Do("answer OK", "tap lblRegister", "type txtEmail fan@mail.example", "type txtPassword secret1", "type txtSmuleID echo_vale", "tap btnSaveSetup");
        Do("type txtRegistrationCode " + MailedCode(), "tap Continue", "menu", "tap Logout");

        Do("tap Sign in with email and password", "type txtEmail fan@mail.example", "tap Forgot your password? Reset it here");
        // The reset code and new password sign in at once, and a later email sign-in with the new
        // password also succeeds.
        var main = Do("type txtResetPasswordCode " + MailedCode(), "type txtNewPassword better-secret", "tap Continue");
        Assert.Contains("=== echo_vale ===", main);
        Do("menu", "tap Logout", "tap Sign in with email and password", "type txtEmail fan@mail.example", "type txtPassword better-secret");
        Assert.Contains("=== echo_vale ===", Do("tap btnSaveSetup"));
    }

    [Fact]
    public void GoogleAndFacebookSignInWithThePhonesAccount()
    {
        Start();
        Assert.Contains("=== Settings ===", Do("tap Sign in with Google"));
        // Google sign-in takes the phone's account address and, with no Smule ID yet, opens
        // Settings. Facebook then reuses the same address and, with the ID already saved, goes
        // straight to the channel.
        Assert.Equal("owner@phone.example", (string)StoredSettings()["Email"]);
        Do("type txtSmuleID melody_rose", "tap Save", "menu", "tap Logout");
        Assert.Contains("=== melody_rose ===", Do("tap Sign in with Facebook"));
        Assert.Equal("owner@phone.example", (string)StoredSettings()["Email"]);
    }
}
