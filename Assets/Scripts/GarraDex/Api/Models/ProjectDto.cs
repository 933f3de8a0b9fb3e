/*
 * Root project record with settings, OSC control mappings and the mask list; field initializers
 * supply defaults whenever JSON omits a value.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarraDex.Api.Models
{
    [Serializable]
    public class ProjectDto
    {
        public string id;
        public string name;
        /// <summary>
        /// version starts at 2 for new instances and for JSON without the field.
        /// </summary>
        public int version = 2;
        public string createdAt;
        public string updatedAt;
        public float durationSec;
        public AssetRefDto scanImage;
        public ProjectSettingsDto settings;
        /// <summary>
        /// controls has no initializer and stays null unless JSON provides it, unlike osc inside
        /// it.
        /// </summary>
        public ControlMappingsDto controls;
        public List<MaskDto> masks = new List<MaskDto>();
    }

    [Serializable]
    public class ControlMappingsDto
    {
        public OscConfigDto osc = new OscConfigDto();
    }

    [Serializable]
    public class OscConfigDto
    {
        public bool enabled;
        /// <summary>
        /// Port 9000 unless JSON sets another.
        /// </summary>
        public int port = 9000;
        public List<OscMappingDto> mappings = new List<OscMappingDto>();
    }

    [Serializable]
    public class OscMappingDto
    {
        public string id;
        public string name;
        public string path;
        public string valueType;
        public bool enabled = true;
        public List<OscTargetDto> targets = new List<OscTargetDto>();
    }

    [Serializable]
    public class OscTargetDto
    {
        public string id;
        public string contentId;
        public string fieldPath;
        /// <summary>
        /// Default ranges are 0 to 1 on both input and output, with clamp on.
        /// </summary>
        public float inputMin;
        public float outputMin;
        public float inputMax = 1;
        public float outputMax = 1;
        public bool clamp = true;
    }

    [Serializable]
    public class ProjectSettingsDto
    {
        public int canvasPxWidth;
        public int canvasPxHeight;
        public bool gridEnabled;
        public bool snapEnabled;
        public BackgroundImageDto backgroundImage;
    }

    [Serializable]
    public class BackgroundImageDto
    {
        public string type;
        /// <summary>
        /// opacity defaults to 0.5 when omitted.
        /// </summary>
        public float opacity = 0.5f;
    }
}
