/*
 * Wraps ActivationData with persistence. It loads and initializes the data when constructed, and
 * saves it after each activation attempt, after each update and on Dispose. Once loading or any
 * save fails, it stays broken: it then reports corrupted information and refuses activation.
 */
using System;
using IdleCloser.Common.Protocol;

namespace IdleCloser.Server
{
	internal class Activator : IDisposable
	{
		public Activator()
		{
			LoadData();
		}
		
		public ActivationInfo ActivationInfo
		{
			get
			{
				return _broken ? ActivationInfo.InformationCorrupted : _data.Info;
			}
		}
		
		public ActivationResult TryActivate(SerialKey serial)
		{
			if (_broken) {
				return ActivationResult.ActivationImpossible;
			}
			
			var status = _data.TryActivate(serial);
			// Saves even when the activation was rejected. A failed save turns the result into
			// ActivationImpossible.
			SaveData();
			
			if (_broken) {
				return ActivationResult.ActivationImpossible;
			} else {
				return status;
			}
		}
		
		public ActivationInfo Update()
		{
			if (!_broken) {
				_data.Update();
				SaveData();
				return _data.Info;
			}
			return ActivationInfo.InformationCorrupted;
		}
		
		public void Dispose()
		{
			if (!_broken) {
				SaveData();
			}
		}
		
		void LoadData()
		{
			_data = ActivationDataStorage.Load();
			if (_data != null) {
				_data.Initialize();
			}
			
			_broken = _data == null;
		}
		
		void SaveData()
		{
			bool result = ActivationDataStorage.Save(_data);
			if (!result) {
				_broken = true;
			}
		}
		
		ActivationData _data;
		/// <summary>
		/// Set when loading returns null or when any save fails; nothing clears it again.
		/// </summary>
		bool           _broken;
	}
}
