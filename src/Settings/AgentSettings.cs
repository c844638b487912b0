/*
 * Serializable agent settings, exposed to the settings framework through NSetting metadata. The
 * constructor sets the defaults: a 30-second keep-alive, with tracing to the console and event log
 * but not to a file. ServiceKeepAliveTimer is a byte, so it holds 0 to 255 seconds, and MinValue
 * declares 30 as the lowest allowed value.
 */
using System.ComponentModel;
using System.Runtime.Serialization;
using ZENMETRA.Common.Types.Settings;
using ZENMETRA.Common.Types.Trace;

namespace ZENMETRA.Services.Agent.Settings
{
    [Category("Genel")]
    [DataContract(Name = "ServiceAgentSettings", Namespace = Namespaces.Agent)]
    [DisplayName("Servis İzleyicisi")]
    public class AgentSettings : NSettingsBase
    {
        #region [Properties]

        [DataMember]
        [NSetting(NSettingType.PublicSettings, Category = "Genel",
            Description =
                "Durum izleyicisi servisinin kurulu olduğu makinede, NetTCP bağlantısı üzerinden WAS servisleri belirlenen zaman aralığında (birim :saniye) sinyal göndererek ayakta tutar...",
            DefaultValue = "30", SerializeName = "ServiceKeepAliveTimer", DisplayName = "Servis Ayakta Tutma Zamanlayıcısı", MinValue = 30)]
        public byte ServiceKeepAliveTimer { get; set; }

        #endregion
        
        #region [Methods]

        /// <summary>
        ///     Settings bilgilerini yapıcı metodda default değerlere set eder...
        /// </summary>
        public AgentSettings()
        {
            ServiceKeepAliveTimer = 30;

            TraceSettings = new NTraceSettings
            {
                EnableConsoleLog = true,
                EnableEventLog = true,
                EnableFileLog = false,
                EventLogSourceName = "Servis İzleyicisi",
                TraceLevel = NTraceLevel.Minimal | NTraceLevel.Query
            };
        }

        #endregion
    }
}
