/*
 * Saves one numbered PNG per frame while capture is on; F12, Begin and Stop switch it. Begin sets
 * Time.captureFramerate, so game time advances by a fixed step each frame however long a
 * screenshot takes. It also fills in a default folder and sequence name when these are empty. Stop
 * sets the frame rate back to zero, which restores real time.
 */
using System.IO;
using UnityEngine;
using Irrelevant.Assets.Scripts.Data_Management;

namespace Irrelevant.Assets.Scripts.ArtTest
{
    /// <summary>
    /// Quick and dirty component to capture a sequence of frames from the viewport to disk png's.
    /// </summary>
    internal class FrameCapture: MonoBehaviour
    {
        public string folder;
        public string seqName;
        public int captureFrameRate = 30;
        private bool captureActive = false;
        private int nextFrame;

        public void Begin()
        {
            // Each Begin restarts numbering at zero, so a new run with the same folder and name
            // writes over earlier files.
            nextFrame = 0;
            captureActive = true;
            Time.captureFramerate = captureFrameRate;
            if (string.IsNullOrEmpty(folder))
            {
                PathConfigManager.EnsureVideoCaptureFolderExists();
                folder = PathConfigManager.VideoCaptureFolder;
            }
            if (string.IsNullOrEmpty(seqName))
            {
                seqName = "OECapture";
            }
        }

        public void Stop()
        {
            captureActive = false;
            Time.captureFramerate = 0;
        }

        public bool IsActive()
        {
            return captureActive;
        }

        private void Update()
        {
            // turn on/off on f12
            if (Input.GetKeyUp(KeyCode.F12))
            {
                if (captureActive)
                    Stop();
                else
                    Begin();
            }

            if (captureActive)
            {
                // D4 pads the frame number to four digits, so frame 7 gives OECapture0007.png;
                // from frame 10000 onward the number is simply longer.
                string name = seqName + nextFrame.ToString("D4") + ".png";
                string path = Path.Combine(folder,name);
                Application.CaptureScreenshot(path);
                nextFrame++;
            }
        }
    }
}
