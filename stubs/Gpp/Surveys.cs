// Stand-in for the game SDK core's surveys, which the host loads, and its UI, which writes the
// survey toast to the log.
using System.Collections.Generic;
using Gpp.Log;

namespace Gpp.Surveys
{
    public static class GppSurveyDataManager
    {
        public static PopupSurvey FirstPurchaseSurvey;
        /// <summary>
        /// Purchase surveys by sku id; "all" is for every sku.
        /// </summary>
        public static readonly Dictionary<string, PopupSurvey> PurchaseSurveys = new Dictionary<string, PopupSurvey>();

        public static PopupSurvey GetFirstPurchaseSurvey() => FirstPurchaseSurvey;

        public static PopupSurvey GetPurchaseSurveyBySkuId(string skuId) => PurchaseSurveys.GetValueOrDefault(skuId);

        public static string GetToastPosition(PopupSurvey survey) => survey.ToastPosition;
    }

    public class PopupSurvey
    {
        /// <summary>
        /// By language code.
        /// </summary>
        public Dictionary<string, SurveyMessage> Messages = new Dictionary<string, SurveyMessage>();
        public string DefaultLanguage;
        public PopupCondition PopupCondition = new PopupCondition();
        public string ToastPosition;
    }

    public class SurveyMessage
    {
        public string Title;
        public string Description;
    }

    public class PopupCondition
    {
        public double Duration;
    }
}

namespace Gpp.CommonUI
{
    public static class GppUI
    {
        public static void ShowSurvey(string title, string description, string toastPosition, float duration)
        {
            GppLog.Log($"Survey toast ({toastPosition}, {duration}s): {title} - {description}");
        }
    }
}
