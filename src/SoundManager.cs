/*
 * Runs one background-music channel that switches between a looping interface track and per-model
 * clips, plus a set of sound-effect sources triggered by static UI event handlers. Every handler
 * resolves the scene instance through Instance and ends in PlaySource, which can hold back a
 * repeat of the same source inside a 0.4 second window. Mixer volumes are read from
 * Rallavio.Settings once in Start and again only when UpdateChannels is called, so a settings
 * screen has to call it after changing either flag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class SoundManager : MonoBehaviour
{

    /// <summary>
    /// Cached on first access via FindObjectOfType, so every static handler below depends on
    /// exactly one SoundManager existing in the loaded scene.
    /// </summary>
    private static SoundManager _instance;
    public static SoundManager Instance
    {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<SoundManager>();
            }

            return _instance;
        }
    }

    /// <summary>
    /// Must expose the parameters VolumeBGM and VolumeSFX, which UpdateChannels writes in decibels.
    /// </summary>
    public UnityEngine.Audio.AudioMixer mixer;

    [SerializeField] private AudioSource uiBgm;
    [SerializeField] private AudioSource bgm;

    [SerializeField] private AudioSource sfxBtnLong;
    [SerializeField] private AudioSource sfxBtnLongHi;
    [SerializeField] private AudioSource sfxBtnSch;
    [SerializeField] private AudioSource sfxBtnTick;
    [SerializeField] private AudioSource sfxBtnToTha;
    [SerializeField] private AudioSource sfxBtnBlblbl;
    [SerializeField] private AudioSource sfxShine;
    [SerializeField] private AudioSource sfxSlide;
    [SerializeField] private AudioSource sfxSwoosh;
    [SerializeField] private AudioSource sfxFX1;
    [SerializeField] private AudioSource sfxTypewriter;
    [SerializeField] private AudioSource sfxCamera;

    [SerializeField] private List<AudioSource> sfxDieList;


    /// <summary>
    /// Last play time per source, keyed by the AudioSource's GameObject name, so two sources with
    /// the same name share one throttle timer.
    /// </summary>
    private Dictionary<string, float> playTimes = new Dictionary<string, float>();

    /// <summary>
    /// With overlap true the time check is ignored and the source always plays, but its timestamp
    /// is still refreshed; only overlap false can skip a call.
    /// </summary>
    private void PlaySource(AudioSource source, float delay, bool overlap = true)
    {
        bool isEnoughTimePassed = true;
        // A first call for a source records its time and plays regardless of overlap.
        if (!playTimes.ContainsKey(source.name))
        {
            playTimes.Add(source.name, Time.realtimeSinceStartup);
        }
        else
        {
            // Example: a swoosh at 10.0 s and another at 10.3 s gives 0.3 < 0.4, so the second is
            // dropped and the stored time stays 10.0.
            isEnoughTimePassed = (Time.realtimeSinceStartup - playTimes[source.name]) >= 0.4f;
        }

        if (isEnoughTimePassed || overlap)
        {
            playTimes[source.name] = Time.realtimeSinceStartup;
            // The delay is scaled by the clip's sample count before Play(ulong), so it counts in
            // clip lengths, not seconds: a 44100-sample clip with delay 0.5 passes 22050.
            source.Play((ulong)(source.clip.samples * delay));
        }
    }


    internal void Start()
    {
        UpdateChannels();
    }

    public void UpdateChannels()
    {
        // 0 dB plays at full level and -80 dB, the mixer's lowest setting, silences the group.
        mixer.SetFloat("VolumeBGM", Rallavio.Settings.BGMState ? 0 : -80);
        mixer.SetFloat("VolumeSFX", Rallavio.Settings.SFXState ? 0 : -80);
    }


    public void PlayUIBgm()
    {
        StopModelBGM();
        if (!uiBgm.isPlaying)
        {
            uiBgm.Play();
        }
    }
    public void StopUIBgm()
    {

        if (uiBgm.isPlaying)
        {
            uiBgm.Stop();
        }

    }
    public void PlayModelBGM(AudioClip audioClip, float delay = 0)
    {
        StopUIBgm();
        // Returns early when a clip with the same name is already playing, so reopening the same
        // model does not restart its music.
        if (bgm.isPlaying && bgm.clip.name == audioClip.name)
        {
            return;
        }
        bgm.clip = audioClip;
        PlaySource(bgm, delay, true);
    }
    public void StopModelBGM()
    {
        if (bgm.isPlaying)
        {
            bgm.Stop();
        }
        // Clearing the clip lets the next PlayModelBGM always assign and start its clip, even if
        // it has the same name.
        bgm.clip = null;
    }

    protected void PlaySFXShine(float delay = 0)
    {
        PlaySource(sfxShine, delay);
    }
    protected void PlaySFXBtnLong(float delay = 0)
    {
        PlaySource(sfxBtnLong, delay);
    }
    protected void PlaySFXBtnLongHi(float delay = 0)
    {
        PlaySource(sfxBtnLongHi, delay);
    }
    protected void PlaySFXBtnSch(float delay = 0)
    {
        PlaySource(sfxBtnSch, delay);
    }
    protected void PlaySFXBtnTick(float delay = 0)
    {
        PlaySource(sfxBtnTick, delay);
    }
    protected void PlaySFXBtnToTha(float delay = 0)
    {
        PlaySource(sfxBtnToTha, delay);
    }
    protected void PlaySFXBtnBlblbl(float delay = 0)
    {
        PlaySource(sfxBtnBlblbl, delay);
    }
    protected void PlaySFXSwoosh(float delay = 0)
    {
        // The only effect played with overlap false, so swooshes fired in quick succession are
        // limited to one per 0.4 s.
        PlaySource(sfxSwoosh, delay, false);
    }
    protected void PlaySFXSlide(float delay = 0)
    {
        PlaySource(sfxSlide, delay);
    }

    protected void PlaySFXFx1(float delay = 0)
    {
        PlaySource(sfxFX1, delay);
    }

    protected void PlayTypeWriter(float delay = 0)
    {
        PlaySource(sfxTypewriter, delay);
    }
    protected void PlayCameraShutter(float delay = 0)
    {
        PlaySource(sfxCamera, delay);
    }

    protected void PlayRandomDieSfx(float delay = 0)
    {
        // An empty list plays nothing; Random.Range with int arguments excludes the upper bound,
        // so the index stays inside the list.
        if (sfxDieList.Count > 0)
        {
            PlaySource(sfxDieList[Random.Range(0, sfxDieList.Count)], delay);
        }
    }


    /// <summary>
    /// The static handlers map UI events to one or more protected Play methods on Instance, so
    /// scene objects can wire them up without a reference to the manager.
    /// </summary>
    public static void IAPEditClick()
    {
        SfxButton();
    }
    public static void IAPBuyClick()
    {
        SfxButton();
    }
    public static void IAPMoreInfoClick()
    {
        SfxButton();
        Instance.PlaySFXSlide();
    }
    public static void IAPLessInfoClick()
    {
        SfxButton();
        Instance.PlaySFXSlide();
    }

    public static void ProfileDieClick()
    {
        Instance.PlayRandomDieSfx();
    }

    public static void ShelfSlotClick()
    {
        SfxButton();
        Instance.PlaySFXShine();
    }
    public static void ShelfBackClick()
    {
        SfxButton();
    }
    public static void ShelfSettingsClick()
    {
        SfxButton();
    }
    public static void EditSaveClick()
    {
        Instance.PlaySFXShine();
    }
    public static void EditTMenuClick()
    {
        SfxButton();
        Instance.PlaySFXBtnToTha();
    }
    public static void EditColorButtonClick()
    {
        Instance.PlaySFXSwoosh();
    }
    public static void EditTabItemClick()
    {
        SfxButton();
        Instance.PlaySFXShine();
    }
    public static void EditPreviewClick()
    {
        SfxButton();
    }
    public static void EditAutoRotateClick()
    {
        SfxButton();
    }
    public static void EditHelpClick()
    {
        SfxButton();
    }
    public static void EditHelpSwitchState()
    {
        Instance.PlaySFXBtnLongHi();
    }
    public static void EditPalletClick()
    {

    }
    public static void EditSwitchPalletClick()
    {

    }
    public static void EditSwitchPalletCancelClick()
    {

    }
    public static void EditSwitchPalletConfirmClick()
    {

    }

    public static void EnterTextEvent()
    {

        Instance.PlayTypeWriter();
    }
    public static void CaptureScreenshot()
    {
        Instance.PlayCameraShutter();
    }

    public static void PopupOpen()
    {

    }
    public static void PopupClose()
    {

    }
    public static void PopupFade()
    {

    }
    public static void PopupConfirmClick()
    {
        SfxButton();
    }
    public static void PopupCancelClick()
    {
        Instance.PlaySFXBtnToTha();
    }
    public static void PopupChangeClick()
    {
        SfxButton();
    }

    /// <summary>
    /// The shared click sound that most of the handlers above begin with.
    /// </summary>
    public static void SfxButton()
    {
        Instance.PlaySFXBtnLong();
    }
    public static void SfxButtonError()
    {
        Instance.PlaySFXBtnLongHi();
    }
    public static void SfxSwoosh()
    {
        Instance.PlaySFXSwoosh();
    }
    public static void SfxToggle()
    {
        Instance.PlaySFXBtnTick();
    }
    public static void SfxLoadingComplete()
    {
        Instance.PlaySFXShine();
    }
}
