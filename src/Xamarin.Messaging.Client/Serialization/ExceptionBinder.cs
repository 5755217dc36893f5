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
        /// <inheritdoc/>
		public override Type BindToType(string assemblyName, string typeName)
		{
			if (typeName.Contains("Exception"))
			{
				try
				{
					var assembly = Assembly.Load(assemblyName);
					var type = assembly.GetType(typeName, true);

					return type;
				}
				catch (Exception)
				{
					return typeof(MessagingException);
				}
			}

			return null;
		}
	}
}
