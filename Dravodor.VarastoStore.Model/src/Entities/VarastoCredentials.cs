/*
 * Username and password pair, with optional registration info, that compares and hashes by
 * username and password only; RegistrationAdditionalInfo and the ChangedSinceLastTime flag play no
 * part in either.
 */
using Dravodor.VarastoStore.Model.Infrastructure.Extensions;
using System;
using System.Collections.Generic;
using System.Text;

namespace Dravodor.VarastoStore.Model.Entities
{
    /// <summary>
    /// Derives from EqualityComparer, so the overrides compare two arguments; instance calls such
    /// as credentials.Equals(other) compare the username and password through them.
    /// </summary>
    public class VarastoCredentials : EqualityComparer<VarastoCredentials>
    {
        public string Username { get; }
        public string Password { get; }

        public string RegistrationAdditionalInfo { get; }

        /// <summary>
        /// The constructor never sets this, so it stays false until a caller sets it; the identity
        /// provider sets it when the credentials differ from those it read last time.
        /// </summary>
        public bool ChangedSinceLastTime { get; set; }

        public VarastoCredentials(string username, string password, string registrationAdditionalInfo = null)
        {
            Username = username;
            Password = password;
            RegistrationAdditionalInfo = registrationAdditionalInfo;
        }

        public override bool Equals(VarastoCredentials x, VarastoCredentials y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            // string.Equals compares ordinally and case-sensitively, so "User" and "user" count as
            // different usernames.
            if (x.Username.Equals(y.Username) && x.Password.Equals(y.Password))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A null or non-credential argument fails the type pattern and returns false before the
        /// two-argument Equals runs, which is what makes a first comparison against a null previous
        /// value report a change.
        /// </summary>
        public override bool Equals(object obj) => obj is VarastoCredentials other && Equals(this, other);

        /// <summary>
        /// Hashes the text Username:Password, so "u" and "p" hash as "u:p", matching equality on
        /// those two fields.
        /// </summary>
        public override int GetHashCode() => GetHashCode(this);

        public override int GetHashCode(VarastoCredentials obj)
        {
            var sb = new StringBuilder();
            sb.Append(this.Username);
            sb.Append(":");
            sb.Append(this.Password);
            return sb.ToString().GetHashCode();
        }
    }
}
