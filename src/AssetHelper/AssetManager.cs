using MJGameFramework.AssetHelper;
using MJGameFramework.Core;
using System;
using UnityEngine;
using UnityEngine.U2D;

namespace MJGameFrameworkHelper.AssetHelper
{
    /// <summary>
    /// 资源管理类，提供加载资源的接口。
    /// 此类是单例类。
    /// </summary>
    public class AssetManager : MonoSingleton<AssetManager>
    {
        /// <summary>
        /// 资源加载模式。
        /// </summary>
        public enum PlayMode : byte
        {
            /// <summary>
            /// 使用AssetDatabase加载资源。只能在Unity编辑器中使用该加载模式。
            /// </summary>
            UseAssetDatabase = 0x1,
            /// <summary>
            /// 使用已经生成的AssetBundle加载资源。这是一种游戏发行时的加载资源模式。
            /// </summary>
            UseExistingBuild = 0x2
        }

        /// <summary>
        /// 获取和设置加载资源的策略，默认使用UseExistingBuild形式加载资源。
        /// </summary>
        public static PlayMode CurPlayMode { get; set; } = PlayMode.UseExistingBuild;

        /// <summary>
        /// Assets的根路径标识。
        /// </summary>
        private const string _AssetDatabaseRootPath = "Assets/GameRes";

        /// <summary>
        /// 初始化
        /// </summary>
        protected override void Init()
        {
            // Calling GetInstance here makes sure the ABInfo singleton is created before any asset
            // is loaded.
            MonoSingleton<ABInfo>.GetInstance();
        }

        /// <summary>
        /// 异步加载Assetbundle包资源。
        /// </summary>
        /// <param name="fileName">存放Assetbundle包资源的文件夹名称，是Raw文件夹下第一层子文件夹名称。</param>
        /// <param name="bundleName">Assetbundle包资源的名称，一般情况下，是包含该资源的Prefab名称。</param>
        /// <param name="callBackFunc">AssetBundle包资源加载完成时的回调函数</param>
        public void LoadAssetBundle(string fileName, string bundleName, DelegateLoadComplete callBackFunc)
        {
            // Bundle files carry the ".ab" extension, and every bundle name here is given that
            // suffix.
            bundleName = bundleName + ".ab";
            if (CurPlayMode == PlayMode.UseAssetDatabase)
                callBackFunc?.Invoke(fileName + "/" + bundleName);
            else
                StartCoroutine(AssetBundleMgr.GetInstance().LoadAssetBundlePack(fileName, bundleName, callBackFunc));
        }
        public void LoadAssetBundleEX(string fileName, string bundleName, DelegateLoadComplete callBackFunc)
        {
            bundleName = bundleName + ".ab";
            if (CurPlayMode == PlayMode.UseAssetDatabase)
            {
                callBackFunc?.Invoke(fileName + "/" + bundleName);
            }
            else
            {
                StartCoroutine(AssetBundleMgr.GetInstance().LoadAssetBundlePackEx(fileName, bundleName, callBackFunc));
            }
            
        }

        /// <summary>
        /// 卸载某一个AssetBundle包及包内的资源。
        /// </summary>
        /// <param name="fileName">存放Assetbundle包资源的文件夹名称，是Raw文件夹下第一层子文件夹名称。</param>
        /// <param name="unloadAllLoadedObjects">是否卸载所有已经加载到内存中的资源。</param>
        public void DisposeAssetBundle(string fileName, bool unloadAllLoadedObjects = true)
        {
            // In AssetDatabase mode nothing was loaded as a bundle, so there is nothing to
            // dispose.
            if (CurPlayMode != PlayMode.UseAssetDatabase)
                AssetBundleMgr.GetInstance().DisposeAllAssets(fileName, unloadAllLoadedObjects);
        }

        /// <summary>
        /// 加载单个资源（该资源是独立的，即没有组织成Asset Bundle包）。
        /// </summary>
        /// <typeparam name="T">需要加载的资源类型。</typeparam>
        /// <param name="fileName">存放资源的文件夹的名称，即Raw文件夹下一级子文件夹的名称。</param>
        /// <param name="bundleName">A</param>
        /// <param name="objectName">需要加载的资源的名称。</param>
        /// <param name="ifCache">该次加载是否需要缓存，如果不需要的，在加载完使用该资源后，应该使用Resources.UnloadAsset卸载资源。</param>
        /// <param name="suffix">资源后缀</param>
        /// <returns></returns>
        public T LoadObject<T>(string fileName, string bundleName, string objectName, bool ifCache = false,string suffix=".prefab",bool ifUseBundleName=false) where T : UnityEngine.Object
        {
            // In AssetDatabase mode, suffix and ifUseBundleName decide the path. In bundle mode
            // they are ignored.
            if (CurPlayMode == PlayMode.UseAssetDatabase)
                return LoadObjectByAssetDatabase<T>(fileName, bundleName, objectName, ifCache, suffix, ifUseBundleName);
            else
                return LoadObjectByAssetBundle<T>(fileName, bundleName, objectName, ifCache);
        }

        /// <summary>
        /// 加载图集中的某个具体图片资源。
        /// </summary>
        /// <param name="fileName">图集所在的Raw下一级目录名称。</param>
        /// <param name="bundleName">图集的名称。</param>
        /// <param name="spriteAtlasName">图集的名称。</param>
        /// <param name="objectName">图集中的图片名称。</param>
        /// <param name="ifCache">此次加载是否需要进行缓存，当该图片资源不会重复加载时，应设置为false。</param>
        /// <returns></returns>
        public Sprite LoadSpriteFromSpriteAtlas(string fileName, string bundleName, string spriteAtlasName, string objectName, bool ifCache = false)
        {
            if (CurPlayMode == PlayMode.UseAssetDatabase)
                return LoadSpriteFromSpriteAtlasByAssetDatabase(fileName, bundleName, spriteAtlasName, objectName, ifCache);
            else
                return LoadSpriteFromSpriteAtlasByAssetBundle(fileName, bundleName, spriteAtlasName, objectName, ifCache);
        }

        /// <summary>
        /// 加载Assetbundle包文件。
        /// </summary>
        /// <param name="abNameFullPath">AB包所在的路径和名称，从fileName到ab后缀名称。</param>
  /// <param name="loadComplete">加载AB包之后的回调函数。</param>
  /// <param name="ifAsync">是否采用异步方式进行加载AB包。</param>
  /// <returns></returns>
        public SingleABLoader LoadSingleABLoader(string abNameFullPath, DelegateLoadComplete loadComplete, bool ifAsync = true)
        {
            SingleABLoader loader = new SingleABLoader(abNameFullPath, loadComplete);
            // With ifAsync, the loader is returned before loading finishes, and loadComplete
            // signals when it is ready.
            if (ifAsync)
                StartCoroutine(loader.LoadAssetBundleLocalAsync());
            else
                loader.LoadAssetBundleLocalSync();
            return loader;
        }
        #region 通过AssetDatabase加载资源
        /// <summary>
        /// 通过AssetDatabase加载资源。
        /// </summary>
        /// <typeparam name="T">加载的资源类型。</typeparam>
        /// <param name="fileName">存放资源的文件夹的名称。</param>
        /// <param name="bundleName">A</param>
        /// <param name="objectName">需要加载的资源的名称。</param>
        /// <param name="ifCache">该次加载是否需要缓存，如果不需要的，在加载完使用该资源后，应该使用Resources.UnloadAsset卸载资源。</param>
        /// <returns></returns>
        private T LoadObjectByAssetDatabase<T>(string fileName, string bundleName, string objectName, bool ifCache = false, string suffix = ".prefab",bool ifUseBundleName=false) where T : UnityEngine.Object
        {
            // The bundle name becomes a path folder only when ifUseBundleName is set.
            string dir;
            if (ifUseBundleName)
            {
                dir = _AssetDatabaseRootPath + "/" + fileName + "/" + bundleName + "/" + objectName + suffix;
            }
            else
            {
                dir = _AssetDatabaseRootPath + "/" + fileName + "/" + objectName + suffix;
            }
#if UNITY_EDITOR
            return UnityEditor.AssetDatabase.LoadAssetAtPath<T>(dir);
#else
            return null;
#endif

        }
        #endregion
        #region 从图集中加载图片（一张一张图片的从AssetDatabase中加载）
        /// <summary>
        /// 通过AssetDatabase从图集中加载图片。此函数已经废弃了。
        /// </summary>
        private Sprite LoadSpriteFromSpriteAtlasByAssetDatabase(string fileName, string bundleName, string spriteAtlasName, string objectName, bool ifCache = false)
        {
            string dir = _AssetDatabaseRootPath + "/" + fileName + "/" + spriteAtlasName + ".spriteatlas";
#if UNITY_EDITOR
            return UnityEditor.AssetDatabase.LoadAssetAtPath<SpriteAtlas>(dir).GetSprite(objectName);
#else
            return null;
#endif
        }
        #endregion

        #region 通过AssetBundle加载资源。
        /// <summary>
        /// 通过Assetbundle的加载方式加载资源。
        /// </summary>
        /// <typeparam name="T">加载的资源类型。</typeparam>
        /// <param name="fileName">存放资源的文件夹的名称。</param>
        /// <param name="bundleName">A</param>
        /// <param name="objectName">需要加载的资源的名称。</param>
        /// <param name="ifCache">该次加载是否需要缓存，如果不需要的，在加载完使用该资源后，应该使用Resources.UnloadAsset卸载资源。</param>
        /// <returns></returns>
        private T LoadObjectByAssetBundle<T>(string fileName, string bundleName, string objectName, bool ifCache = false) where T : UnityEngine.Object
        {
            // ".ab" is appended here, so callers pass the bundle name without the extension.
            bundleName += ".ab";
            return AssetBundleMgr.GetInstance().LoadResource<T>(fileName, bundleName, objectName, ifCache);
        }
        #endregion

        /// <summary>
        /// 加载Assetbundle包内部包含的子资源。一般情况不要调用此类函数。调用此类函数，需要你自己管理内存。
        /// </summary>
        /// <param name="suffix">资源后缀 ex： .png .mp3 </param>
        public T LoadObjectFromAssetBundleSubAssets<T>(string fileName, string bundleName, string subAssetsName, string objectName, bool isCache, string suffix = ".prefab") where T : UnityEngine.Object
        {
            if (CurPlayMode == PlayMode.UseAssetDatabase)
            {
                // In AssetDatabase mode, a Sprite is looked up as a separate .png named by
                // subAssetsName.
                if (typeof(T) == typeof(Sprite))
                    return LoadTPSpriteByAssetDatabase<T>(fileName, bundleName, subAssetsName, objectName);
                else
                    return LoadObjectByAssetDatabase<T>(fileName, bundleName, objectName, isCache, suffix,true);
            }
            else
            {
                // In bundle mode, the sub-asset is read from the loader for this bundle, which
                // GetSingleABLoader looks up by name.
                bundleName += ".ab";
                return AssetBundleMgr.GetInstance().GetSingleABLoader(fileName, bundleName).LoadResourceFromAssetBundleSubAsset<T>(subAssetsName, objectName, isCache);
            }            
        }

        /// <summary>
        /// 通过AssetDatabase加载图集图片。
        /// </summary>
        private T LoadTPSpriteByAssetDatabase<T>(string fileName, string bundleName, string subAssetsName, string objectName) where T : UnityEngine.Object
        {
            string dir;
            // When the folder and bundle names are equal, the bundle folder level is left out of
            // the path.
            if (fileName.CompareTo(bundleName) == 0)
            {
                dir = _AssetDatabaseRootPath + "/" + fileName + "/" + subAssetsName + ".png";
            }
            else
            {
                dir = _AssetDatabaseRootPath + "/" + fileName + "/" + bundleName + "/" + subAssetsName + ".png";
            }
#if UNITY_EDITOR
            foreach (UnityEngine.Object asset in UnityEditor.AssetDatabase.LoadAllAssetsAtPath(dir))
            {
                if (asset is Sprite && asset.name == objectName)
                {
                    return asset as T;
                }
            }
#endif
            return null;
        }

        /// <summary>
        /// 加载图集（SpriteAtlas为Unity2017新增的图集打包方式）中的某个图片资源。
        /// </summary>
        /// <param name="fileName">图集所在的Raw下一级目录名称。</param>
        /// <param name="bundleName">SpriteAtlas图集包资源的名称。</param>
        /// <param name="spriteAtlasName">SpriteAtlas图集的名称。</param>
        /// <param name="objectName">图集中的图片名称。</param>
        /// <param name="ifCache">此次加载是否需要进行缓存，当该图片资源不会重复加载时，应设置为false。</param>
        /// <returns></returns>
        private Sprite LoadSpriteFromSpriteAtlasByAssetBundle(string fileName, string bundleName, string spriteAtlasName, string objectName, bool ifCache = false)
        {
            // The atlas is loaded as an asset named spriteAtlasName in the bundle, and the sprite
            // is then looked up by name. A missing atlas throws.
            return LoadObjectByAssetBundle<SpriteAtlas>(fileName, bundleName, spriteAtlasName, ifCache).GetSprite(objectName);
        }
        #region 测试
        /// <summary>
        /// 加载图集中的某个具体图片资源。
        /// </summary>
        /// <param name="fileName">图集所在的Raw下一级目录名称。</param>
        /// <param name="bundleName">图集的名称。</param>
        /// <param name="spriteAtlasName">图集的名称。</param>
        /// <param name="objectName">图集中的图片名称。</param>
        /// <param name="ifCache">此次加载是否需要进行缓存，当该图片资源不会重复加载时，应设置为false。</param>
        /// <returns></returns>
        public SpriteAtlas LoadSpriteFromSpriteAtlasByAssetBundleTest(string fileName, string bundleName, string spriteAtlasName, string objectName, bool ifCache = false)
        {
            // Returns the whole atlas instead of a single sprite, and objectName is not used.
            return LoadObjectByAssetBundle<SpriteAtlas>(fileName, bundleName, spriteAtlasName, ifCache);
        }
        #endregion
    }

}
