/*
 * Lets the user pick a microphone from a dropdown and shows that microphone's input level on a
 * volume meter. The dropdown list is rebuilt from the microphone manager whenever devices change
 * or the page renders. Its shown value comes from the stored microphone preference. Picking an
 * entry either stops the current device and clears the preference, or starts the named device.
 * Audio data reaches the meter only between becoming visible and becoming hidden, and Dispose
 * removes every listener the constructor and OnBecameVisible added.
 */
using System.Collections.Generic;
using System.Linq;
using Components.Volume;
using IZ.Core.Contexts;
using Audio.Wave;
using Veldetro.Client;
using Veldetro.Core.Recording;
using Veldetro.Core.Sitemap.Account;
using UnityEngine.UIElements;

namespace Pages.Account.HardwareSettings.Voice
{
    public class VoiceSettingsController : AccountScreenSubPageController<MicrophonesAccountPage>
    {
        private const string None = "None";
        private readonly IMicrophoneManager _microphones;
        private readonly VolumeMeter _volumeMeter;
        private readonly DropdownField _microphonesDropdown;
        /// <summary>
        /// Device keys kept parallel to the dropdown choices: index 0 is null for None, then one
        /// key per device in the same order as the names.
        /// </summary>
        private List<string> _deviceIdChoices = new();

        public VoiceSettingsController(AccountScreen screen, VisualElement root, int tabIdx = -1) : base(screen, root, tabIdx)
        {
            _microphones = Tune.AudioVideo.Microphones;
            _microphonesDropdown = Q<DropdownField>("microphones");

            _microphonesDropdown.RegisterValueChangedCallback(OnDeviceChanged);
            _volumeMeter = new VolumeMeter(Context, Q<VisualElement>("volumeMeter"), false);
            Tune.AudioVideo.Microphones?.OnDevicesChanged.AddListener(OnDevicesChanged);
        }

        protected override void OnBecameVisible()
        {
            _microphones.OnDataReceived.AddListener(OnMicData);
            base.OnBecameVisible();
        }

        protected override void OnBecameHidden()
        {
            _microphones.OnDataReceived.RemoveListener(OnMicData);
            base.OnBecameHidden();
        }

        private void OnDeviceChanged(ChangeEvent<string> evt)
        {
            if (evt.newValue == None)
            {
                _microphones.CurrentDevice?.Stop();
                Tune.Me.Prefs.CurrentMicrophone = null;
            }
            else
            {
                _microphones.AllDevices.First(m => m.DeviceName == evt.newValue).Start();
            }
        }

        public override void RenderData()
        {
            base.RenderData();
            OnDevicesChanged();
        }

        private void OnDevicesChanged()
        {
            var all = _microphones.AllDevices;
            _microphonesDropdown.choices = new List<string> { None }
                .Concat(all.Select(m => m.DeviceName)).ToList();
            _deviceIdChoices = new List<string> { null }
                .Concat(all.Select(m => m.DeviceKey)).ToList();
            var currentDevice = Tune.Me.Prefs.CurrentMicrophone;
            // Both lists start with one leading entry, so their indexes line up. With devices A
            // and B keyed kA and kB, the choices are None, A, B and the keys are null, kA, kB, so
            // a stored kB gives index 2 and shows B.
            var microphoneIdx = DeviceChoices.SelectedIndex(_deviceIdChoices, currentDevice);
            ZContexts.Information(Log, "[MIC] find {cur} = {idx}", currentDevice, microphoneIdx);
            // Set without notify so that showing the saved choice doesn't start the device again
            // through OnDeviceChanged.
            _microphonesDropdown.SetValueWithoutNotify(_microphonesDropdown.choices[microphoneIdx]);
        }

        private void OnMicData(IMicrophoneDevice mic, byte[] data, int numChannels) =>
            _volumeMeter.UpdateVolume(data);

        public override void Dispose()
        {
            _microphonesDropdown.UnregisterValueChangedCallback(OnDeviceChanged);
            _microphones.OnDataReceived.RemoveListener(OnMicData);
            _microphones.OnDevicesChanged.RemoveListener(OnDevicesChanged);
            base.Dispose();
        }
    }
}
