/*
 * Persists a GameSession as eleven separate string entries in a key-value store, all under one
 * storage context and keyed by the session string plus a field suffix, and rebuilds it field by
 * field. SetGameSession writes every field in one Put call, and GetGameSession reads them back,
 * treating a missing date as no session. EndSession removes the entries one by one unless the
 * session is marked frozen. EraseAllSessions issues a single Remove for the context with a null
 * key and no frozen check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Amazon.Fuel.Common.Contracts;
using Amazon.Fuel.Common.Logging;
using Newtonsoft.Json;

namespace Amazon.Fuel.Plugin.GameSessionStorage {

    public class GameSessionStorage : IGameSessionStorage {

        /// <summary>
        /// Backing store shared by every method; each read, write and removal goes through it with
        /// STORAGE_CONTEXT.
        /// </summary>
        private readonly ISimpleKeyValStorage _secureStoragePlugin;

        public GameSessionStorage(ISimpleKeyValStorage secureStoragePlugin) {
            _secureStoragePlugin = secureStoragePlugin;
        }

        /// <summary>
        /// Suffixes that key() appends to the session string; each session field occupies its own
        /// entry, so a new field has to be added to SetGameSession, GetGameSession and EndSession
        /// alike.
        /// </summary>
        public const string KEY_DATE = "date";
        public const string KEY_ENTITLEMENT_ID = "entitlementId";
        public const string KEY_PRODUCT_ID = "productId";
        public const string KEY_PRODUCT_TITLE = "productTitle";
        public const string KEY_PRODUCT_VERSION_ID = "productVersionId";
        public const string KEY_PRODUCT_VERSION_NAME = "productVersionName";
        public const string KEY_PRODUCT_SKU = "productSku";
        public const string KEY_GAME_METADATA = "gameMetadata";
        public const string KEY_FROZEN = "frozen";
        public const string KEY_USER_DISPLAY_NAME = "userDisplayName";
        public const string KEY_SDK_LOCALE = "sdkLocale";
        public const string STORAGE_CONTEXT = "MCP.Plugin.GameSessionStorage";
        /// <summary>
        /// Round-trip format for Created, offset minutes included; a date stored before in
        /// FORMAT_OFFSET_HOURS still parses, and a change to either makes such dates unreadable
        /// by ParseExact.
        /// </summary>
        public const string FORMAT = "yyyy/MM/dd HH:mm:ss.fffffffzzz";
        /// <summary>
        /// Older layout whose offset has hours only, such as +02 instead of +02:00; used only as
        /// the second pattern for ParseExact.
        /// </summary>
        private const string FORMAT_OFFSET_HOURS = "yyyy/MM/dd HH:mm:ss.fffffffzz";

        public void SetGameSession(string gameSession, GameSession session) {
            // Created is converted to local time before formatting, so zzz writes the local
            // offset, and ToLocalTime treats a Kind of Unspecified as UTC. Frozen is written with
            // bool.ToString(), which gives True or False, and the readers compare against that
            // text.
            _secureStoragePlugin.Put(STORAGE_CONTEXT, 
                new KeyValStorageItem(key(gameSession,KEY_DATE),session.Created.ToLocalTime().ToString(FORMAT)),
                new KeyValStorageItem(key(gameSession,KEY_ENTITLEMENT_ID),session.EntitlementId),
                new KeyValStorageItem(key(gameSession,KEY_PRODUCT_ID),session.ProductId),
                new KeyValStorageItem(key(gameSession,KEY_PRODUCT_TITLE),session.ProductTitle),
                new KeyValStorageItem(key(gameSession,KEY_PRODUCT_VERSION_ID),session.ProductVersionId),
                new KeyValStorageItem(key(gameSession,KEY_PRODUCT_VERSION_NAME),session.ProductVersionName),
                new KeyValStorageItem(key(gameSession,KEY_PRODUCT_SKU),session.ProductSku),
                new KeyValStorageItem(key(gameSession,KEY_GAME_METADATA),MetadataToString(session.GameMetadata)),
                new KeyValStorageItem(key(gameSession,KEY_FROZEN),session.Frozen.ToString()),
                new KeyValStorageItem(key(gameSession,KEY_USER_DISPLAY_NAME),session.UserDisplayName),
                new KeyValStorageItem(key(gameSession,KEY_SDK_LOCALE),session.SdkLocale));
        }

        public GameSession GetGameSession(string gameSession) {
            var created = Get(key(gameSession,KEY_DATE));
            var entitlementId = Get(key(gameSession,KEY_ENTITLEMENT_ID));
            var productId = Get(key(gameSession,KEY_PRODUCT_ID));
            var productVersionId = Get(key(gameSession,KEY_PRODUCT_VERSION_ID));
            var productVersionName = Get(key(gameSession,KEY_PRODUCT_VERSION_NAME));
            var productSku = Get(key(gameSession,KEY_PRODUCT_SKU));
            
            var productTitle = Get(key(gameSession,KEY_PRODUCT_TITLE));
            var gameMetadata = Get(key(gameSession,KEY_GAME_METADATA));
            var frozen = Get(key(gameSession,KEY_FROZEN));
            var userDisplayName = Get(key(gameSession,KEY_USER_DISPLAY_NAME));
            var sdkLocale = Get(key(gameSession,KEY_SDK_LOCALE));

            // The date alone decides whether a session exists: if it is absent, the session counts
            // as missing even when other entries remain, and every value read above is discarded.
            if (created == null) {
                return null;
            }

            // ParseExact throws if the stored date matches neither format.
            return new GameSession {
                Created = DateTime.ParseExact(created,new[] {FORMAT,FORMAT_OFFSET_HOURS},null,DateTimeStyles.None), 
                EntitlementId = entitlementId,
                ProductId = productId,
                ProductTitle = productTitle,
                ProductVersionId = productVersionId,
                ProductVersionName = productVersionName,
                ProductSku = productSku,
                GameMetadata = StringToMetadata(gameMetadata),
                Frozen = frozen != null && frozen.Equals(true.ToString()),
                UserDisplayName = userDisplayName,
                SdkLocale = sdkLocale
            };
        }

        private string Get(string key) {
            return _secureStoragePlugin.Get(STORAGE_CONTEXT,key);
        }

        public void EndSession(string gameSession) {
            // A session whose flag reads exactly True is left in place; any other value, or no
            // flag at all, lets the removal go ahead.
            var frozen = Get(key(gameSession,KEY_FROZEN));
            if (frozen == null || !frozen.Equals(true.ToString())) {
                // All removals share one try, so if a Remove throws, the entries after it stay in
                // place; only a warning is logged and nothing is rethrown.
                try {
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_DATE));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_ENTITLEMENT_ID));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_PRODUCT_ID));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_PRODUCT_TITLE));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_PRODUCT_VERSION_ID));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_PRODUCT_VERSION_NAME));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_PRODUCT_SKU));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_GAME_METADATA));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_FROZEN));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_USER_DISPLAY_NAME));
                    _secureStoragePlugin.Remove(STORAGE_CONTEXT,key(gameSession,KEY_SDK_LOCALE));
                } catch(Exception e) {
                    FuelLog.Warn("Couldn't remove game session storage from secure storage",
                        new { e.Message });
                }
            }
        }

        /// <summary>
        /// This method ends all game sessions, independent of state.
        /// </summary>
        public void EraseAllSessions() {
            try {
                // Unlike EndSession, this reads no frozen flag and passes a null key instead of
                // per-session keys; a failure is logged, not thrown.
                _secureStoragePlugin.Remove(STORAGE_CONTEXT, null);
            } catch(Exception e) {
                FuelLog.Warn("Couldn't remove game session storage from secure storage",
                    new { e.Message });
            }
        }

        /// <summary>
        /// Builds a storage key: key("abc", KEY_DATE) gives abc.date. Callers pass the session
        /// string as clientid.
        /// </summary>
        private string key(string clientid, string part) {
            return $"{clientid}.{part}";
        }

        private string MetadataToString(Dictionary<string, string> metadata) {
            // A null dictionary serializes to the JSON text null, which StringToMetadata turns
            // back into null.
            return JsonConvert.SerializeObject(metadata);
        }

        private Dictionary<string, string> StringToMetadata(string s) {
            // Expects a JSON object whose values are all strings, as MetadataToString writes it.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(s);
        }
    }
}
