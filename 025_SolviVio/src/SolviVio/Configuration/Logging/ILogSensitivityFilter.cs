/*
 * Filters values for log output by sensitivity level, flags and format, and returns the text to
 * log. The non-generic interface takes any object, lists the types and custom flags it supports,
 * and lets callers ask for a typed filter through TryGetFilter. The generic interface adds
 * overloads that take one supported type directly.
 */
using System;
using System.Collections.Generic;
using SolviVio.Configuration.JsonEditor;

namespace SolviVio.Configuration.Logging
{
    public interface ILogSensitivityFilter
    {
        IEnumerable<Type> GetSupportedTypes();

        /// <summary>
        /// List of factory registrations attached to this filter.
        /// </summary>
        List<LogSensitivityFilterFactory> FactoryRegistrations { get; }

        IEnumerable<SensitivityFlag> GetSupportedCustomFlags();

        bool TryGetFilter<TSupportedType>(out ILogSensitivityFilter<TSupportedType> filter);

        string FilterValueForLogging(
            object value, 
            LogSensitivity level, 
            IEnumerable<SensitivityFlag> flags, string format);

        string FilterValueForLogging(
            object value,
            LogSensitivity level,
            IEnumerable<SensitivityFlag> flags,
            string format,
            IFormatProvider formatProvider);
    }
    /// <summary>
    /// Typed variant whose overloads take TSupportedType values instead of object, with or without
    /// an IFormatProvider.
    /// </summary>
    public interface ILogSensitivityFilter<TSupportedType> : ILogSensitivityFilter
    {
        string FilterValueForLogging(
            TSupportedType value, 
            LogSensitivity level, 
            IEnumerable<SensitivityFlag> flags, string format);


        string FilterValueForLogging(
            TSupportedType value,
            LogSensitivity level,
            IEnumerable<SensitivityFlag> flags,
            string format,
            IFormatProvider formatProvider);
    }
}
