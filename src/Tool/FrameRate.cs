/*
 * Shows a frame-rate readout on screen. Awake caps the target at 60 frames per second, Update
 * counts frames and turns them into a rate, and OnGUI draws the latest value in large text.
 */
using UnityEngine;

namespace MJGameFrameworkHelper.Tool
{
    public class FrameRate : MonoBehaviour
    {
        private float m_LastUpdateShowTime = 0f;
        private float m_UpdateShowDeltaTime = 0.02f;
        private int m_FrameUpdate = 0;
        private float m_FPS = 0;
        GUIStyle style = new GUIStyle();

        private void Awake()
        {
            Application.targetFrameRate = 60;
            style.fontSize = 50;
        }
        private void Start()
        {
            m_LastUpdateShowTime = Time.realtimeSinceStartup;
        }
        private void Update()
        {
            m_FrameUpdate++;
            // The rate is recomputed once at least 0.02 s of real time has passed; for example, 2
            // frames over 0.033 s give about 60.6.
            if (Time.realtimeSinceStartup - m_LastUpdateShowTime >= m_UpdateShowDeltaTime)
            {
                m_FPS = m_FrameUpdate / (Time.realtimeSinceStartup - m_LastUpdateShowTime);
                m_FrameUpdate = 0;
                m_LastUpdateShowTime = Time.realtimeSinceStartup;

            }
        }
        void OnGUI()
        {
            GUI.Label(new Rect(0, 100, 100, 100), "FPS: " + (m_FPS.ToString()),style);
        }
    }
}
