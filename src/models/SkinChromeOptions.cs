/*
 * Holds two layout sizes for skinned window chrome, defaulting to a 10 by 0 control-group inset
 * and 75 by 23 buttons.
 */
using System.Drawing;

namespace appupdatercore.models
{
    public class SkinChromeOptions
    {

        public Size ControlGroupInset { get; set; }

        public Size ButtonSize { get; set; }

        public SkinChromeOptions()
        {
            ControlGroupInset = new Size(10, 0);
            ButtonSize = new Size(75, 23);
        }
    }
}
