namespace MJGameFrameworkHelper.Download
{
    /// <summary>
    /// Asset的状态
    /// </summary>
    public enum AssetState
    {
        None = 0, // 没有加载 
        /// <summary>
        /// Only tagged atlases are ever marked NeedUpdate.
        /// </summary>
        NeedUpdate, // 需要更新 只有打tag的atlas 才会标记为 NeedUpdate 状态
        /// <summary>
        /// Covers an asset that was already loaded and has since been replaced by an update.
        /// </summary>
        CanUseInUpdate, // 在更新时可以使用(即 异常情况  已加载 但是被更新替换了)
        CanUse, // 可以使用 
    }
}
