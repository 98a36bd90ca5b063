// Stand-in for Unity Addressables: assets are served from a registry that the host side fills with Register.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<object, object> assets = new Dictionary<object, object>();

        /// Stand-in only: makes `asset` loadable under `key` (an address string or an AssetReference's RuntimeKey).
        public static void Register(object key, object asset) => assets[key] = asset;

        /// Completes at once; fails for an unknown key or an asset of another type.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            if (key != null && assets.TryGetValue(key, out var asset) && asset is T result)
                return new AsyncOperationHandle<T>(result, AsyncOperationStatus.Succeeded, null);
            return new AsyncOperationHandle<T>(default, AsyncOperationStatus.Failed,
                new InvalidKeyException(key, typeof(T)));
        }
    }

    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type)
            : base("No Location found for Key=" + key + ", Type=" + type.Name) { }
    }

    public class AssetReference
    {
        readonly string m_AssetGUID;
        public AssetReference(string guid) => m_AssetGUID = guid;
        public virtual object RuntimeKey => m_AssetGUID ?? "";
        /// Unity accepts a key that parses as a GUID.
        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID ?? "", out _);
    }

    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
