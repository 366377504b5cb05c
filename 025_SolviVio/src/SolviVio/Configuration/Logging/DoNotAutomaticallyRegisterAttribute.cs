namespace SolviVio.Configuration.Logging
{
    using System;

    /// <summary>
    /// Indicates that the class is not to be automatically registered.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class DoNotAutomaticallyRegisterAttribute : Attribute 
    {
    
        /// <summary>
        /// Initializes a new instance of the <see cref="DoNotAutomaticallyRegisterAttribute"/> class.
        /// </summary>
        public DoNotAutomaticallyRegisterAttribute()
        {
        }
    }
}
