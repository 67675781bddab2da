/*
 * Request body with a device's friendly name, serial number and model type. It uses the same Json
 * keys as the matching EvoDeviceModel properties, and is built either empty or copied from an
 * EvoDeviceModel.
 */
using Newtonsoft.Json;

namespace EvleVia.Models
{
   public class DeviceUpdateRequest
    {
        #region Campi per la request

        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        [JsonProperty("modelloTipo")]
        public int ModelType { get; set; }
        #endregion

        #region Metodi

        /// <summary>
        /// Uses empty strings rather than null, so an empty request serializes both text keys with
        /// "" values.
        /// </summary>
        public DeviceUpdateRequest()
        {
            FriendlyName = string.Empty;
            SerialNumber = string.Empty;
            ModelType = 0;
        }

        /// <summary>
        /// Copies the three values from deviceModel; a null deviceModel throws
        /// NullReferenceException.
        /// </summary>
        public DeviceUpdateRequest(EvoDeviceModel deviceModel)
        {
            FriendlyName = deviceModel.FriendlyName;
            SerialNumber = deviceModel.SerialNumber;
            ModelType = deviceModel.ModelType;
        }

        #endregion
    }
}
