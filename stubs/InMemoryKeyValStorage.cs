// Stand-in for the host's secure key-value storage (an ISimpleKeyValStorage): values kept in
// memory per context and key. The host itself is not here.
using System.Collections.Generic;
using Amazon.Fuel.Common.Contracts;

namespace Stubs {
    public class InMemoryKeyValStorage : ISimpleKeyValStorage {
        private readonly Dictionary<string, Dictionary<string, string>> _contexts =
            new Dictionary<string, Dictionary<string, string>>();

        public void Put(string context, params KeyValStorageItem[] items) {
            if (!_contexts.TryGetValue(context, out var values)) {
                values = _contexts[context] = new Dictionary<string, string>();
            }
            foreach (var item in items) {
                values[item.Key] = item.Value;
            }
        }

        public string Get(string context, string key) {
            return _contexts.TryGetValue(context, out var values) && values.TryGetValue(key, out var value)
                ? value : null;
        }

        /// <summary>
        /// A null key removes the whole context; an absent key or context is no error.
        /// </summary>
        public void Remove(string context, string key) {
            if (key == null) {
                _contexts.Remove(context);
            } else if (_contexts.TryGetValue(context, out var values)) {
                values.Remove(key);
            }
        }
    }
}
