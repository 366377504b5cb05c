using System;

namespace CyviRel.SmartMetadata.Dashboard.Model
{
    /// <summary>
    /// An enum that represents the state for attempting to get the model from this app to the ML server.
    /// Exists in this dll as it is used by both the add-on and the ml server.
    /// </summary>
    [Serializable]
    public enum ClassifierModelRetrievalState
    {
        /// <summary>
        /// We dont know the retrieval state.
        /// </summary>
        Unknown = 0,
    
        /// <summary>
        /// Retrieval was a success.
        /// </summary>
        Success = 1,
    
        /// <summary>
        /// Retrieval failed, either because of a network issue or because the classifier model isnt configured.
        /// </summary>
        Error = 2,
    
        /// <summary>
        /// The CyviRel server couldnt access the Metadata Predictor app, either because its offline or because they dont have the networking configured.
        /// </summary>
        CanNotBeResolved = 3,
    
        /// <summary>
        /// No model has been trained so no model is available
        /// </summary>
        NoModelAvaliable = 4
    }
}
