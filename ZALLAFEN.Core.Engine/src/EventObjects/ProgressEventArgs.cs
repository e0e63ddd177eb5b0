/*
 * Holds the state for one progress-display update: title and message text, bar position and
 * maximum, two System.Drawing colours and two button flags. It is a plain mutable holder with no
 * checks and, unlike ErrorEventArgs, does not derive from EventArgs.
 */
using System.Drawing;

namespace ZALLAFEN.Core.Engine.EventObjects
{
    public class ProgressEventArgs
    {
        string title;

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        string message;

        public string Message
        {
            get { return message; }
            set { message = value; }
        }

        int current;

        /// <summary>
        /// Not compared with the maximum, so a negative or over-maximum position is stored as
        /// given.
        /// </summary>
        public int CurrentProgressBarPosition
        {
            get { return current; }
            set { current = value; }
        }

        int maximum;

        public int MaximumProgressBarPosition
        {
            get { return maximum; }
            set { maximum = value; }
        }

        Color colorText;

        public Color TextColor
        {
            get { return colorText; }
            set { colorText = value; }
        }

        Color colorProgress;

        public Color ProgressColor
        {
            get { return colorProgress; }
            set { colorProgress = value; }
        }

        /// <summary>
        /// Both flags default to false, so a new instance requests neither button.
        /// </summary>
        bool abortBtn;

        public bool HaveStopBtn
        {
            get { return abortBtn; }
            set { abortBtn = value; }
        }

        bool sizeBtn;

        public bool HaveSizeBtn
        {
            get { return sizeBtn; }
            set { sizeBtn = value; }
        }

    }
}
