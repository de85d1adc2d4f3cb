/*
 * Gives a GameObject one listener component that forwards UI pointer and selection callbacks to
 * per-event delegates, each receiving that GameObject. RigisterButtonEvent finds or adds the
 * component through Get, stores one handler, then sets up the press animation and click sound
 * through SetBtObj. When animation is on, a press shrinks the object with a DOTween scale tween,
 * and release or exit tweens it back. Update snaps the scale back half a second after the pointer
 * leaves, with _btType and _resetTime carrying that state between the callbacks and Update.
 */
using DG.Tweening;
using MJGameFramework.Core;
using UnityEngine;
using UnityEngine.EventSystems;

namespace MJGameFrameworkHelper.Tool {
    public class EventTriggerListener : EventTrigger {
        public delegate void eventFunc (GameObject go);
        public eventFunc onClick;
        public eventFunc onDown;
        public eventFunc onEnter;
        public eventFunc onExit;
        public eventFunc onUp;
        public eventFunc onSelect;
        public eventFunc onUpdateSelect;
        public eventFunc onCancel;

        GameObject btObj;
        int ifHaveBtAnim = 0;
        bool ifPlayClickClip = true;

        /// <summary>
        /// Assigning replaces any handler already stored for that type rather than adding to it,
        /// and a type with no case below stores no handler but still reconfigures the object. Each
        /// call reruns SetBtObj, so the last registration decides animation, sound and base scale
        /// for every event of the object. A null button does nothing.
        /// </summary>
        public static void RigisterButtonEvent (GameObject bt, eventFunc delHandle,int ifHaveBtAnimTmp = 1, bool ifPlayClickClip = true, Vector3 btSc = new Vector3(), EventTriggerType type = EventTriggerType.OnClick) {
            if (bt != null) {
                EventTriggerListener eventTriggerListener = Get (bt);
                switch (type) {
                    case EventTriggerType.OnClick:
                        eventTriggerListener.onClick = delHandle;
                        break;
                    case EventTriggerType.OnDown:
                        eventTriggerListener.onDown = delHandle;
                        break;
                    case EventTriggerType.OnEnter:
                        eventTriggerListener.onEnter = delHandle;
                        break;
                    case EventTriggerType.OnExit:
                        eventTriggerListener.onExit = delHandle;
                        break;
                    case EventTriggerType.OnSelect:
                        eventTriggerListener.onSelect = delHandle;
                        break;
                    case EventTriggerType.OnUp:
                        eventTriggerListener.onUp = delHandle;
                        break;
                    case EventTriggerType.OnUpdateSelect:
                        eventTriggerListener.onUpdateSelect = delHandle;
                        break;
                }
                eventTriggerListener.SetBtObj(bt,ifHaveBtAnimTmp, ifPlayClickClip, btSc);
            }
        }
        public static EventTriggerListener Get (GameObject go) {
            EventTriggerListener eventTriggerListener = go.GetComponent<EventTriggerListener> ();
            // Reusing an existing component keeps handlers registered earlier for other event
            // types.
            if (eventTriggerListener == null) { eventTriggerListener = go.AddComponent<EventTriggerListener> (); }
            return eventTriggerListener;
        }
        public override void OnPointerClick (PointerEventData eventData) {
            if (onClick != null) {
                // The click sound plays only when an onClick handler is set, and it plays before
                // that handler runs.
                if (ifPlayClickClip == true) {
                    MonoSingleton<AudioHelper>.GetInstance().NormalBtClickClip();
                }
                onClick (gameObject);
            }
        }
        public override void OnPointerDown (PointerEventData eventData) {
            _btType = EventTriggerType.OnDown;
            BtTouchBeganAnim();
            if (onDown != null) { onDown (gameObject); }
        }
        public override void OnPointerEnter (PointerEventData eventData) {
            if (onEnter != null) { onEnter (gameObject); }
        }
        public override void OnPointerExit (PointerEventData eventData) {
            // Skipped after release, because OnPointerUp has already started the scale-back tween.
            // Setting OnExit afterwards starts the half-second reset in Update.
            if (_btType != EventTriggerType.OnUp)
            { 
                BtTouchCancelAnim();
            }
            _btType = EventTriggerType.OnExit;
            if (onExit != null) { onExit (gameObject); }
        }
        public override void OnCancel (BaseEventData eventData) {
            ResetBtScale();
            if (onCancel != null) { onCancel (gameObject); }
        }
        public override void OnPointerUp (PointerEventData eventData) {
            // The handler runs before the state changes to OnUp. The press tween runs for any
            // nonzero flag, but the scale-back here runs only when the flag equals 1.
            if (onUp != null) { onUp(gameObject); }
            _btType = EventTriggerType.OnUp;
            if (ifHaveBtAnim == 1)
            {
                BtTouchCancelAnim();
            }
        }
        public override void OnSelect (BaseEventData eventBaseData) {
            if (onSelect != null) { onSelect (gameObject); }
        }
        public override void OnUpdateSelected (BaseEventData eventBaseData) {
            if (onUpdateSelect != null) { onUpdateSelect (gameObject); }
        }
       
        #region 按钮点击时的晃动动画
        /// <summary>
        /// Base scale that the animations shrink from and return to; SetBtObj replaces it.
        /// </summary>
        Vector3 curSc = new Vector3 (1, 1, 1);
        public void SetBtObj (GameObject obj,int ifHaveBtAnimTmp = 0, bool ifPlayClickClipTmp = true, Vector3 btSctmp = new Vector3()) {
            btObj = obj;
            ifHaveBtAnim = ifHaveBtAnimTmp;
            ifPlayClickClip = ifPlayClickClipTmp;
            // The default zero vector means no scale was given, so the object's current local
            // scale becomes the base, and obj must then be non-null.
            if (btSctmp != Vector3.zero)
            {
                curSc = btSctmp;
            }
            else
            {
                curSc = btObj.transform.localScale;
            }
        }

        public void SetBtClickClip(bool play) { ifPlayClickClip = play; }

        /// <summary>
        /// Kills running tweens without completing them, snaps to the base scale, then tweens 0.05
        /// smaller per axis over 0.1 s; a base of (1,1,1) ends at (0.95,0.95,0.95). Clearing
        /// _resetTime restarts the exit timer.
        /// </summary>
        void BtTouchBeganAnim () {
            // A zero flag returns before btObj is read, so btObj may stay unset while animation is
            // off.
            if (ifHaveBtAnim == 0) { return; }
            btObj.transform.DOKill (false);
            btObj.transform.localScale = curSc;
            btObj.transform.DOScale (curSc - new Vector3 (0.05f, 0.05f, 0.05f), 0.1f);
            _resetTime = 0;
        }
        void BtTouchCancelAnim () {
            if (ifHaveBtAnim == 0) { return; }
            btObj.transform.DOKill (false);
            // The completion callback sets the exact base scale once the 0.05 s tween ends.
            btObj.transform.DOScale (curSc, 0.05f).OnComplete (delegate {
                btObj.transform.localScale = curSc;
            });
        }
        void ResetBtScale () {
            if (ifHaveBtAnim == 0) { return; }
            btObj.transform.localScale = curSc;
        }
        private void Update()
        {
            // Time is counted only after the pointer has left, and a new press or release changes
            // _btType and stops the count. After more than 0.5 s the scale snaps back and the
            // state becomes OnNormal, so the reset happens once.
            if (_btType == EventTriggerType.OnExit)
            {
                if (ifHaveBtAnim != 0)
                {
                    _resetTime += Time.deltaTime;
                    if (_resetTime > 0.5f)
                    {
                        _resetTime = 0;
                        _btType = EventTriggerType.OnNormal;
                        ResetBtScale();
                    }
                }
            }
        }
        EventTriggerType _btType;
        float _resetTime = 0;
        #endregion

    }
}
