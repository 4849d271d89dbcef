using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace DalsaLin.Direct
{
    /// <summary>The settings the install count reads and keeps.</summary>
    public interface IInstallCountSettings
    {
        bool Enabled { get; }
        string Install { get; set; }
        string LastSentDay { get; set; }
    }

    /// <summary>The answers of the review form.</summary>
    public enum ReviewField { Rating, Name, Text, Other }

    /// <summary>What is kept for the review per install.</summary>
    public interface IReviewSettings
    {
        /// <summary>
        /// A class that implements both interfaces with one public Install property serves both
        /// with the same value.
        /// </summary>
        string Install { get; set; }
        bool ReviewSent { get; set; }
        ReviewDraft Draft { get; set; }
    }
}
