namespace WellaZa.Services;

/// <summary>
/// Native Firebase identity. Only its refresh token is kept, as a secret in
/// %LOCALAPPDATA%\MeldaRel\account.json (see AccountService), not with the user
/// profiles.
///
/// This replaced keeping a copy of the prototype's browser auth blob. Owning the refresh
/// token outright is the point: the Firebase Web SDK treats that token as *shared* with
/// the prototype, so a reload/sign-out in that browser rebased the rotation point and this
/// app kept presenting the revoked copy (signInWithIdp CREDENTIAL_TOO_OLD_LOGIN_AGAIN, #239).
/// Only this app's own rotations are involved now.
/// </summary>
public class FirebaseSession
{
    /// <summary>
    /// Empty strings rather than null by default; callers test emptiness, not null.
    /// </summary>
    public string IdToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public string Uid { get; init; } = "";
    /// <summary>
    /// UTC: both auth paths set it from DateTime.UtcNow plus the server's expiresIn.
    /// </summary>
    public DateTime ExpiresAt { get; init; }
}
