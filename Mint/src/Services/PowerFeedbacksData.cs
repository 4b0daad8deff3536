using System.Collections.Generic;

namespace Mint.Services
{
    /// <summary>
    /// State of all power feedback loops.
    /// </summary>
    public class PowerFeedbacksData
    {
        public List<PowerFeedbackData> Feedbacks { get; set; } = new List<PowerFeedbackData>();
    }
}
