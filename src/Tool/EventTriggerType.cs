using UnityEngine;
using UnityEngine.EventSystems;

namespace MJGameFrameworkHelper.Tool
{
    public enum EventTriggerType : byte
    {
        /// <summary>
        /// OnNormal is 0 and marks no event. The values after it follow in order.
        /// </summary>
        OnNormal = 0,

        OnClick, //点击UI  Click
        OnDown, //按下UI down 
        OnEnter, // 进入UI区域 Enter
        OnExit, // 退出UI区域 Exit
        OnUp, // 弹起UI区域 Up

        OnSelect, // 选择
        OnUpdateSelect, // 选择更新
    }
}
