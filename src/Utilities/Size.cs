using System;

namespace O365Comm.Utilities
{
    /// <summary>
    /// Helper class to turn a string of WxH into a size structure
    /// </summary>
    public class Size
    {
        /// <summary>
        /// Width, set by the constructor
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Height, set by the constructor
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Determines whether the instance of this class is valid
        /// </summary>
        public bool IsValid { get; }

        /// <summary>
        /// Constructor - from a string in form 16x16
        /// </summary>
        /// <param name="dimensions">WxH string to parse</param>
        public Size(string dimensions)
        {
            // Null or empty input leaves Width and Height at 0 and IsValid false.
            if (!String.IsNullOrEmpty(dimensions))
            {
                try
                {
                    // "16x16" splits to {"16","16"}; a missing part or non-number throws and is
                    // caught below.
                    String[] parts = dimensions.Split('x');
                    Width = int.Parse(parts[0]);
                    Height = int.Parse(parts[1]);
                    // Set last, so IsValid is true only when both numbers parsed.
                    IsValid = true;
                }
                catch (Exception ex)
                {
                    // Parse failures are logged, not rethrown; IsValid stays false.
                    Logger.LogException(ex);
                }
            }
        }
    }
}
