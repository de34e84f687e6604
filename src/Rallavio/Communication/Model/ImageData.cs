/*
 * A plain JSON record for one uploaded image that maps the snake_case keys to string properties.
 * ToString prints all four values for logging.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace Rallavio.Communication.Model
{
    public class ImageData
    {
        public ImageData () { }

        /// <summary>
        /// NullValueHandling.Ignore on each property means a null JSON value leaves the property as
        /// it was, which is null by default.
        /// </summary>
        [JsonProperty (PropertyName = "upload_image_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UploadImageId { get; set; }

        [JsonProperty (PropertyName = "upload_image", NullValueHandling = NullValueHandling.Ignore)]
        public string UploadImage { get; set; }

        [JsonProperty (PropertyName = "upload_id", NullValueHandling = NullValueHandling.Ignore)]
        public string UploadId { get; set; }

        [JsonProperty (PropertyName = "image_name", NullValueHandling = NullValueHandling.Ignore)]
        public string ImageName { get; set; }

        public override string ToString ()
        {
            return string.Format ("[ImageData: UploadImageId={0}, UploadImage={1}, UploadId={2}, ImageName={3}]", UploadImageId, UploadImage, UploadId, ImageName);
        }
    }
}
