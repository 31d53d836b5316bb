/*
 * Runs the title menu: on ready it starts a background load of the game scene, reads the Master,
 * Music and SFX bus volumes into three sliders, then wires buttons and sliders to handlers.
 * Buttons show or hide the instruction, credits and options panels, quit, or switch to the game
 * scene. Slider moves turn the linear value into decibels for the matching bus.
 */
using Godot;
using GodotPlugins.Game;

public partial class TitleScreen : Control
{
    [Export]
    private TextureButton StartButton;

    [Export]
    private TextureButton OptionsButton;

    [Export]
    private TextureButton CreditsButton;

    [Export]
    private TextureButton QuitButton;

    [Export]
    private TextureButton CreditsBackButton;
    
    [Export]
    private TextureButton OptionsBackButton;

    [Export]
    private TextureButton RealStartButton;

    [Export]
    private HSlider MasterVSlider;

    [Export]
    private HSlider MusicVSlider;

    [Export]
    private HSlider SFXVSlider;

    [Export]
    private Control InstructionScreen;

    [Export]
    private Control CreditScreen;

    [Export]
    private Control OptionScreen;



    [Export(PropertyHint.File, "*.tscn")]
    string gameLoadScene;

    private const string masterBusName = "Master";
    private const string musicBusName = "Music";
    private const string sfxBusName = "SFX";

    private int masterBusIdx;
    private int musicBusIdx;
    private int sfxBusIdx;

    // Called when the node enters the scene tree for the first time.
    public override void _Ready()
    {
        // Queues a threaded load of the game scene path while the menu is shown.
        ResourceLoader.LoadThreadedRequest(gameLoadScene);

        // The bus indices must be resolved before the sliders are read from the buses below.
        masterBusIdx = AudioServer.GetBusIndex(masterBusName);
        musicBusIdx = AudioServer.GetBusIndex(musicBusName);
        sfxBusIdx = AudioServer.GetBusIndex(sfxBusName);

        // Runs before the ValueChanged handlers are attached, and SetValueNoSignal keeps this
        // first sync from writing the volumes back.
        SetVolumeSlidersToBusVolume();

        MasterVSlider.ValueChanged += value => UpdateVolume(masterBusIdx, value);
        MusicVSlider.ValueChanged += value => UpdateVolume(musicBusIdx, value);
        SFXVSlider.ValueChanged += value => UpdateVolume(sfxBusIdx, value);

        StartButton.Pressed += OnStartPressed;
        OptionsButton.Pressed += OnOptionsPressed;
        CreditsButton.Pressed += OnCreditsPressed;
        QuitButton.Pressed += OnQuitPressed;

        CreditsBackButton.Pressed += OnCreditsClosed;
        OptionsBackButton.Pressed += OnOptionsClosed;

        RealStartButton.Pressed += StartGame;
    }

    //Bouttons commands
    private void OnStartPressed() => InstructionScreen.Show();
    private void OnOptionsPressed() => OptionScreen.Show();
    private void OnCreditsPressed() => CreditScreen.Show();
    private void OnQuitPressed() => GetTree().Quit();
    private void OnCreditsClosed() => CreditScreen.Hide();
    private void OnOptionsClosed() => OptionScreen.Hide();
    /// <summary>
    /// Reached only from RealStartButton, which sits on the instruction screen shown by the start
    /// button.
    /// </summary>
    void StartGame()
    {
        GetTree().ChangeSceneToFile(gameLoadScene);
    }

    //Slider Commands
    void UpdateVolume(int busIdx, double value)
    {
        // Converts the slider's linear amplitude to decibels, e.g. 1.0 gives 0 dB and 0.5 gives
        // about -6.02 dB.
        AudioServer.SetBusVolumeDb(busIdx, (float)Mathf.LinearToDb(value));
        GD.Print("new volume of bus ", AudioServer.GetBusName(busIdx), " is: ", AudioServer.GetBusVolumeDb(busIdx));
    }

    void SetVolumeSlidersToBusVolume()
    {
        // The inverse of UpdateVolume, so a bus at about -6.02 dB places its slider at 0.5.
        MasterVSlider.SetValueNoSignal(Mathf.DbToLinear(
        AudioServer.GetBusVolumeDb(masterBusIdx)));
        SFXVSlider.SetValueNoSignal(Mathf.DbToLinear(
            AudioServer.GetBusVolumeDb(sfxBusIdx)));
        MusicVSlider.SetValueNoSignal(Mathf.DbToLinear(
            AudioServer.GetBusVolumeDb(musicBusIdx)));
    }

    // Called every frame. 'delta' is the elapsed time since the previous frame.
    public override void _Process(double delta)
    {
    }
}
