// Stand-ins for the host's contract types in Amazon.Fuel.Common.Contracts that the plug-ins
// use, with only the members they call. The host itself is not here.
using System;
using System.Collections.Generic;

namespace Amazon.Fuel.Common.Contracts {
    public interface IGameSessionStorage {
        void SetGameSession(string gameSession, GameSession session);
        GameSession GetGameSession(string gameSession);
        void EndSession(string gameSession);
        void EraseAllSessions();
    }

    public interface ISimpleKeyValStorage {
        void Put(string context, params KeyValStorageItem[] items);
        string Get(string context, string key);
        void Remove(string context, string key);
    }

    public class KeyValStorageItem {
        public KeyValStorageItem(string key, string value) {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
    }

    public class GameSession {
        public DateTime Created { get; set; }
        public string EntitlementId { get; set; }
        public string ProductId { get; set; }
        public string ProductTitle { get; set; }
        public string ProductVersionId { get; set; }
        public string ProductVersionName { get; set; }
        public string ProductSku { get; set; }
        public Dictionary<string, string> GameMetadata { get; set; }
        public bool Frozen { get; set; }
        public string UserDisplayName { get; set; }
        public string SdkLocale { get; set; }
    }

    public interface ISecurityProfileProvider {
        SecurityProfileData GetSecurityProfile();
    }

    public class SecurityProfileData {
        public string SecurityProfileId { get; set; }
        public string[] Scopes { get; set; }
    }

    public interface IApplicationContext {
        GameSession GameSession { get; }
    }

    public class MissingGameSessionException : Exception {
        public MissingGameSessionException(string message) : base(message) {
        }
    }
}
