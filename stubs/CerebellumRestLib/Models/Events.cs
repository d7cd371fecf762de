// Stand-in for CerebellumRestLib: event arguments that the client subscribes to.
using System;

namespace CerebellumRestLib.Models.Events
{
    public enum EDictionaryType
    {
        Tasks,
        SystemSettings,
        Organizations,
        WorkTypes,
        Users,
    }

    public class DictionariesChangedEventArgs : EventArgs
    {
        public DictionariesChangedEventArgs(EDictionaryType dictionaryType) => DictionaryType = dictionaryType;
        public EDictionaryType DictionaryType { get; }
    }

    public class TokenChangedEventArgs : EventArgs
    {
        public TokenChangedEventArgs(string token) => Token = token;
        public string Token { get; }
    }

    public class TokenObsoletedEventArgs : EventArgs
    {
        public TokenObsoletedEventArgs(string login) => Login = login;
        public string Login { get; }
    }
}
