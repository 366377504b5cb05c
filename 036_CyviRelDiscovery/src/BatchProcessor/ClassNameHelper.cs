/*
 * Holds the component class name used to look up discovery components and to name the storage for
 * their saved state.
 */
using CyviRel.BatchProcessor.Components;

namespace CyviRel.Discovery.BatchProcessor
{
    public static class ClassNameHelper
    {

        public const string ComponentClassName = "CyviRel.Discovery.BatchProcessor.Component";

    }
}
