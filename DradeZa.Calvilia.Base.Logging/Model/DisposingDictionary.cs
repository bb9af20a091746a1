using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace DradeZa.Calvilia.Base.Logging.Model
{
	/// <summary>
	///     Dictionary whose values implements <see cref="IDisposable" /> interface.
	/// </summary>
	/// <typeparam name="TKey">The type of the keys.</typeparam>
	/// <typeparam name="TValue">The type of the values.</typeparam>
	[Serializable]
	public class DisposingDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IDisposable
		where TValue : IDisposable
	{
		/// <summary>
		///     Initializes a new instance of the <see cref="DisposingDictionary{TKey, TValue}" /> class.
		/// </summary>
		public DisposingDictionary()
		{
		}

		/// <summary>
		///     Initializes a new instance of the <see cref="DisposingDictionary{TKey, TValue}" /> class with serialized data.
		/// </summary>
		/// <param name="info">The info.</param>
		/// <param name="context">The context.</param>
		[SuppressMessage("SonarQube", "CS99999", Justification = "Suppressing sonar lint warnings because 'virtual' is not allowed by sealed' class.")]
		protected DisposingDictionary(SerializationInfo info, StreamingContext context) :
			base(info, context)
		{
		}

		/// <summary>
		///     Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		///     Populates the <see cref="T:System.Runtime.Serialization.SerializationInfo" /> with the data needed to serialize the dictionary.
		/// </summary>
		/// <param name="info">
		///     The <see cref="T:System.Runtime.Serialization.SerializationInfo" /> that holds the serialized
		///     object data.
		/// </param>
		/// <param name="context">
		///     The <see cref="T:System.Runtime.Serialization.StreamingContext" /> that contains contextual
		///     information about the source or destination.
		/// </param>
		/// <exception cref="T:System.ArgumentNullException">The <paramref name="info" /> parameter is null.</exception>
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Only the base dictionary data is written, so _isDisposed is not kept and a
			// deserialized instance starts undisposed.
			base.GetObjectData(info, context);
		}

		/// <summary>
		///     Implementation of Dispose pattern.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			// Repeated calls are no-ops once the flag is set.
			if (_isDisposed) return;

			if (disposing)
			{
				// Entries are disposed but not removed, so the dictionary keeps disposed values. A
				// null value throws here. A Dispose that changes this dictionary breaks the
				// enumeration.
				Values.ForEach(value => { value.Dispose(); });
			}

			// Set only after every value is disposed: if one throws, the flag stays false and a
			// later call disposes all values again.
			_isDisposed = true;
		}

		private bool _isDisposed;
	}
}
