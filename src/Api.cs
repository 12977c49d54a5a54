/*
 * Plain data holders: an exception that records whether a failure was unauthorized, plus a player
 * profile, server entries, news items and join details.
 */
using System;

namespace ElvaNix.Launcher
{
    internal class ApiException : Exception
    {
        /// <summary>
        /// Set only through the constructor and readonly afterwards, so callers can branch on it
        /// after catching.
        /// </summary>
        public readonly bool Unauthorized;
        public ApiException(string message, bool unauthorized) : base(message) { Unauthorized = unauthorized; }
    }

    internal class Profile
    {
        public string Name = "";
        public int Level;
        public int Exp;
        public int ExpNeed;
        public int Admin;
        public long Money;
        public long Bank;
        public long Donate;
        public long VipUntil;
    }

    internal class ServerInfo
    {
        public int Id;
        public string Name = "";
        public string Ip = "";
        /// <summary>
        /// Defaults to 7777 and Status to "open" when not assigned.
        /// </summary>
        public int Port = 7777;
        public bool Online;
        public int Players;
        public int MaxPlayers;
        public string Status = "open";
    }

    internal class NewsItem
    {
        public string Date = "";
        public string Title = "";
        public string Text = "";
    }

    internal class PlayInfo
    {
        /// <summary>
        /// These fields have no initializers, so they stay null until assigned, unlike the other
        /// classes' strings.
        /// </summary>
        public string Nick;
        public string ServerIp;
        public int ServerPort;
    }
}
