/*
 * Data contracts for the JSON exchanged with Google sign-in and Drive and for the saved per-PC
 * login, plus the exceptions that sync raises. Where a DataMember has a Name, that Name is the
 * JSON key, so the field can be renamed freely but the Name must match the service's key. Members
 * without a Name use the field name, so renaming those changes the saved file format.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

// google-client.json（Google Cloud で作る「デスクトップ アプリ」の OAuth クライアント）。
[DataContract]
internal sealed class GoogleClientFile
{
    [DataMember(Name = "installed")]
    public GoogleClient Installed;
}

[DataContract]
internal sealed class GoogleClient
{
    [DataMember(Name = "client_id")]
    public string Id;
    [DataMember(Name = "client_secret")]
    public string Secret;
}

// この PC の連携情報。SyncStore が保存する。
[DataContract]
internal sealed class GoogleLogin
{
    [DataMember]
    public string RefreshToken;
    [DataMember]
    public string AccountId;
    [DataMember]
    public string Email;
}

[DataContract]
internal sealed class TokenReply
{
    [DataMember(Name = "access_token")]
    public string AccessToken;
    /// <summary>
    /// Lifetime of the access token in seconds, as OAuth defines it; a reply without it leaves 0.
    /// </summary>
    [DataMember(Name = "expires_in")]
    public int ExpiresIn;
    /// <summary>
    /// When the JSON has no refresh_token, as in a reply that issues no new refresh token, this
    /// stays null.
    /// </summary>
    [DataMember(Name = "refresh_token")]
    public string RefreshToken;
    [DataMember(Name = "scope")]
    public string Scope;
}

[DataContract]
internal sealed class TokenError
{
    [DataMember(Name = "error")]
    public string Error;
}

[DataContract]
internal sealed class AboutReply
{
    [DataMember(Name = "user")]
    public AboutUser User;
}

[DataContract]
internal sealed class AboutUser
{
    [DataMember(Name = "permissionId")]
    public string Id;
    [DataMember(Name = "emailAddress")]
    public string Email;
}

[DataContract]
internal sealed class DriveList
{
    [DataMember(Name = "files")]
    public List<DriveFile> Files;
    [DataMember(Name = "nextPageToken")]
    public string Next;
}

[DataContract]
internal sealed class DriveFile
{
    [DataMember(Name = "id")]
    public string Id;
    [DataMember(Name = "name")]
    public string Name;
    [DataMember(Name = "md5Checksum")]
    public string Hash;
}

// 利用者に見せる文面を持つ同期の失敗。LoginExpired は、もう一度連携が必要なこと。
internal sealed class SyncException : Exception
{
    public SyncException(string message, bool loginExpired) : base(message)
    {
        LoginExpired = loginExpired;
    }

    public bool LoginExpired { get; private set; }
}

internal sealed class DriveTimeoutException : Exception
{
    public DriveTimeoutException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Derives from OperationCanceledException, so a handler for that type also catches it.
/// </summary>
internal sealed class DriveCancelledException : OperationCanceledException
{
}
