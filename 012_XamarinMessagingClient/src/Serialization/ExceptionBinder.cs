namespace Xamarin.Messaging.Client.Serialization
{
    using System;
    using System.Reflection;
    using System.Runtime.Serialization;
    using Exceptions;

    /// <summary>
    ///     Serialization binder for handling exceptions serialization.
    /// </summary>
    public class ExceptionBinder : SerializationBinder
    {
        private static readonly Type exceptionDataType = new Exception().Data.GetType();
        /// <summary>
        /// Controls the binding of a serialized object to a type.
        /// </summary>
        /// <param name="assemblyName">Specifies the <see cref="System.Reflection.Assembly" /> name of the serialized object.</param>
        /// <param name="typeName">Specifies the <see cref="System.Type" /> name of the serialized object.</param>
        /// <returns>
        /// The type of the object the formatter creates a new instance of.
        /// </returns>
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type;

            try
            {
                Assembly assembly = Assembly.Load(assemblyName);
                type = assembly.GetType(typeName, true);
            }
            catch (Exception)
            {
                if (typeName.Contains("Exception") == false)
                {
                    throw new SerializationException(
                        string.Format("Type '{0}' could not be resolved.", typeName));
                }

                return typeof(MessagingException);
            }

            if (!IsExceptionGraphType(type))
            {
                throw new SerializationException(
                    string.Format("Type '{0}' is not expected in an exception payload.", typeName));
            }

            return type;
        }

        private static bool IsExceptionGraphType(Type type)
        {
            while (type.IsArray)
            {
                type = type.GetElementType();
            }

            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            {
                return true;
            }

            if (typeof(Exception).IsAssignableFrom(type))
            {
                return true;
            }

            return type == exceptionDataType || type.DeclaringType == exceptionDataType;
        }
    }
}
