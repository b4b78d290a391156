/*
 * Defines the saved shape of a post-simulation step and of the list the settings store. A
 * TypeConverter turns the whole list into a single XML string and back, which lets it live in one
 * settings value. XmlSerializer drives both directions, so the public read/write properties are
 * what gets persisted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace JalveVel.Reports.PostSimulation
{
    /// <summary>Serialized configuration of one post-simulation step.</summary>
    [Serializable]
    public class PostSimulationStepConfig
    {
        public PostSimStepType StepType { get; set; }

        /// <summary>
        /// Blank by default. Readers then fall back to the catalog display name for labels.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// New steps start enabled and use the Prompt trigger, so after a simulation they ask
        /// before running.
        /// </summary>
        public bool Enabled { get; set; } = true;

        public PostSimTrigger Trigger { get; set; } = PostSimTrigger.Prompt;

        /// <summary>Absolute path of the target workbook for file-based steps.</summary>
        public string WorkbookPath { get; set; } = string.Empty;

        /// <summary>
        /// Output base file name (no directory).
        /// </summary>
        public string OutputBaseName { get; set; } = string.Empty;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor for both the item type and the
        /// list type.
        /// </summary>
        public PostSimulationStepConfig()
        {
        }
    }

    /// <summary>List of configured post-simulation steps (persisted as one XML string).</summary>
    [Serializable]
    [TypeConverter(typeof(PostSimulationStepConfigListConverter))]
    public class PostSimulationStepConfigList : List<PostSimulationStepConfig>
    {
        public PostSimulationStepConfigList()
        {
        }
    }

    /// <summary>TypeConverter so the settings value persists as a plain XML string.</summary>
    public class PostSimulationStepConfigListConverter : TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            // Only string is added as a conversion target. Other targets are left to the base
            // converter.
            return destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string))
            {
                var serializer = new XmlSerializer(typeof(PostSimulationStepConfigList));
                using (var writer = new StringWriter())
                {
                    // A null value is written as an empty list, so the stored string is always a
                    // valid serialized list.
                    serializer.Serialize(writer, value ?? new PostSimulationStepConfigList());
                    return writer.ToString();
                }
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string xml)
            {
                // A blank or whitespace string reads back as an empty list instead of being passed
                // to the serializer. Malformed XML makes Deserialize throw.
                if (string.IsNullOrWhiteSpace(xml)) return new PostSimulationStepConfigList();
                var serializer = new XmlSerializer(typeof(PostSimulationStepConfigList));
                using (var reader = new StringReader(xml))
                {
                    return (PostSimulationStepConfigList)serializer.Deserialize(reader);
                }
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
