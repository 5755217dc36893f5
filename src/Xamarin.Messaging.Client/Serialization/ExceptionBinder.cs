using System;
using System.Reflection;
using System.Runtime.Serialization;
using Xamarin.Messaging.Exceptions;

namespace Xamarin.Messaging.Client.Serialization
{
    /// <summary>
    /// A Helper class used to bind to exception types.
    /// </summary>
	public class ExceptionBinder : SerializationBinder
	{
		static readonly Type exceptionDataType = new Exception().Data.GetType();

        /// <inheritdoc/>
		public override Type BindToType(string assemblyName, string typeName)
		{
			if (typeName.Contains("Exception"))
			{
				try
				{
					var assembly = Assembly.Load(assemblyName);
					var type = assembly.GetType(typeName, true);

					if (typeof(Exception).IsAssignableFrom(type.IsArray ? type.GetElementType() : type))
						return type;
				}
				catch (Exception)
				{
					return typeof(MessagingException);
				}
			}

			// Beside exceptions, a payload holds only the exceptions' data dictionaries and their nodes.
			if (typeName.StartsWith(exceptionDataType.FullName, StringComparison.Ordinal))
				return exceptionDataType.Assembly.GetType(typeName, true);

			throw new SerializationException(string.Format("Type '{0}' is not expected in an exception payload.", typeName));
		}
	}
}
