/*
 * Drives the login screen every frame from the network manager's state, and builds a registration
 * form at runtime by cloning the account input and copying the login button's look. Update decides
 * which view shows. While the registration form is open, the login panel stays hidden and
 * RefreshRegistration tracks the attempt. Otherwise Update rewires the login, host, dedicated,
 * cancel and quit buttons and copies the typed account into the authenticator. Login, Host and
 * SubmitRegistration load the authenticator's credential fields before starting a client or host.
 * Registration replies arrive through a static event that is subscribed only while the component
 * is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using Mirror;
using System.Linq;
using ElriTec;

namespace quaviNix {
    public class UILogin : MonoBehaviour {
        public UIPopup uiPopup;
        /// <summary>
        /// Update reads this manager's state every frame, and the code calls it without a null
        /// check, so it must be assigned.
        /// </summary>
        public NetworkManagerMMO manager;
        /// <summary>
        /// Receives the credentials and registration fields that are read from the inputs before a
        /// connection starts.
        /// </summary>
        public NetworkAuthenticatorMMO auth;
        public GameObject panel;
        public Text statusText;
        public InputField accountInput;
        public InputField passwordInput;
        public Dropdown serverDropdown;
        public Button loginButton;
        public Button registerButton;
        public Button hostButton;
        public Button dedicatedButton;
        public Button cancelButton;
        public Button quitButton;
        [TextArea(1, 30)] public string registerMessage =
            "Choose Create Account. Logging in does not create an account.";
        /// <summary>
        /// Stays null until EnsureRegistrationForm first succeeds, so every use of the form and its
        /// fields is null-checked.
        /// </summary>
        GameObject registrationRoot;
        InputField registerAccountInput;
        InputField registerPasswordInput;
        InputField registerConfirmInput;
        InputField registerEmailInput;
        Button createAccountButton;
        Text createAccountLabel;
        Text registrationStatus;
        Text showPasswordLabel;
        /// <summary>
        /// When true, Update shows the registration form in place of the login panel and skips all
        /// login button wiring.
        /// </summary>
        bool registrationOpen;
        /// <summary>
        /// Set on submit and cleared by a reply, by a failed BeginClient, or when
        /// RefreshRegistration sees the connection fall back to Offline.
        /// </summary>
        bool registrationInFlight;
        /// <summary>
        /// Becomes true only once the client has been seen active, connecting or in handshake after
        /// a submit, so an attempt whose connection has not yet appeared is not ended early.
        /// </summary>
        bool registrationAttemptStarted;
        /// <summary>
        /// Tells RefreshRegistration whether a server reply came before the connection dropped;
        /// without one it shows the unconfirmed popup.
        /// </summary>
        bool registrationResultReceived;
        bool passwordsVisible;
        /// <summary>
        /// Unscaled time at which Create Account may unlock; it is set 7 seconds ahead when the
        /// form opens.
        /// </summary>
        float registrationUnlockAt;

        /// <summary>
        /// Restores the last chosen server by name. If the saved name is not in the list, FindIndex
        /// yields -1, and ApplySelectedServer later clamps that to 0.
        /// </summary>
        void Start() {
            ApplyPublicChrome();
            if (!WTPublicServer.IsPublicClient &&
                serverDropdown != null &&
                PlayerPrefs.HasKey("LastServer")) {
                string previousServer = PlayerPrefs.GetString("LastServer", "");
                serverDropdown.value = manager.serverList.FindIndex(s => s.name == previousServer);
            }
        }

        /// <summary>
        /// The event is static, so the handler is removed in OnDisable to stop a disabled or
        /// destroyed instance from receiving results.
        /// </summary>
        void OnEnable() {
            NetworkAuthenticatorMMO.RegistrationResult += OnRegistrationResult;
        }

        void OnDisable() {
            NetworkAuthenticatorMMO.RegistrationResult -= OnRegistrationResult;
        }

        /// <summary>
        /// Saves the caption, which is the server name, because Start matches the saved value
        /// against serverList names.
        /// </summary>
        void OnDestroy() {
            if (!WTPublicServer.IsPublicClient && serverDropdown != null)
                PlayerPrefs.SetString("LastServer", serverDropdown.captionText.text);
        }

        /// <summary>
        /// Runs ApplySelectedServer first so the network address follows the dropdown before any
        /// button is refreshed.
        /// </summary>
        void Update() {
            ApplySelectedServer();
            // Treats only Offline and Handshake as open. In any other state, every frame wipes the
            // typed passwords and the authenticator's secrets.
            bool connectionOpen = manager.state == NetworkState.Offline ||
                manager.state == NetworkState.Handshake;
            if (!connectionOpen) {
                ClearTypedPasswords();
                if (auth != null) auth.ClearClientSecrets();
            }

            // Returns early so the login panel stays hidden and its buttons are not rewired while
            // registering.
            if (registrationOpen) {
                if (panel != null) panel.SetActive(false);
                if (registrationRoot != null) registrationRoot.SetActive(connectionOpen);
                RefreshRegistration(connectionOpen);
                // During the handshake the credentials have already been copied into auth, so the
                // typed passwords are cleared from the inputs.
                if (manager.state == NetworkState.Handshake) ClearTypedPasswords();
                return;
            }

            if (registrationRoot != null) registrationRoot.SetActive(false);
            if(connectionOpen)
            {
                panel.SetActive(true);
                if (NetworkClient.isConnecting)
                    statusText.text = WTLocalization.Get("ui.connecting");
                else if (manager.state == NetworkState.Handshake)
                    statusText.text = WTLocalization.Get("ui.handshake");
                else
                    statusText.text = "";

                // Listeners and labels are reassigned every frame, not once at start.
                registerButton.interactable = !manager.isNetworkActive;
                registerButton.onClick.SetListener(OpenRegistration);
                Text registerLabel = registerButton.GetComponentInChildren<Text>();
                if (registerLabel != null) registerLabel.text = WTLocalization.Get("ui.create_account");

                // Login needs no active network and an account name that the authenticator
                // accepts.
                loginButton.interactable = !manager.isNetworkActive && auth.IsAllowedAccountName(accountInput.text);
                loginButton.onClick.SetListener(() => Login());

                // A server running here already takes no second one; only a client joins it.
                hostButton.interactable = !WTPublicServer.IsPublicClient &&
                    Application.platform != RuntimePlatform.WebGLPlayer &&
                    !manager.isNetworkActive && !NetworkServer.active && auth.IsAllowedAccountName(accountInput.text);
                hostButton.onClick.SetListener(() => Host());

                // Cancel shows only while the client is connecting; StopClient abandons that
                // connection.
                cancelButton.gameObject.SetActive(NetworkClient.isConnecting);
                cancelButton.onClick.SetListener(() => manager.StopClient());

                dedicatedButton.interactable = !WTPublicServer.IsPublicClient &&
                    Application.platform != RuntimePlatform.WebGLPlayer &&
                    !manager.isNetworkActive && !NetworkServer.active;
                // Clears registerPending so that starting a server does not carry a pending
                // registration with it.
                dedicatedButton.onClick.SetListener(() => {
                    auth.registerPending = false;
                    manager.StartServer();
                });

                quitButton.onClick.SetListener(() => NetworkManagerMMO.Quit());

                // Mirrors the account every frame. In handshake the password is not overwritten,
                // so auth keeps the value copied when the connection began.
                auth.loginAccount = accountInput.text;
                if (manager.state != NetworkState.Handshake)
                    auth.loginPassword = passwordInput.text;
                else
                    ClearTypedPasswords();
            }
            else
            {
                panel.SetActive(false);
            }
        }

        /// <summary>
        /// Copies the credentials explicitly instead of relying on the previous frame's mirror. If
        /// BeginClient refuses, no client is started.
        /// </summary>
        void Login() {
            auth.registerPending = false;
            auth.loginAccount = accountInput.text;
            auth.loginPassword = passwordInput.text;
            if (!BeginClient()) {
                return;
            }
            manager.StartClient();
        }

        /// <summary>
        /// Skips BeginClient. The host button is only interactable for non-public clients, so
        /// officialConnectPending is left untouched.
        /// </summary>
        void Host() {
            auth.registerPending = false;
            auth.loginAccount = accountInput.text;
            auth.loginPassword = passwordInput.text;
            manager.StartHost();
        }

        /// <summary>
        /// The registration inputs exist only after the form is built, hence the null checks.
        /// </summary>
        void ClearTypedPasswords() {
            if (passwordInput != null) passwordInput.text = "";
            if (registerPasswordInput != null) registerPasswordInput.text = "";
            if (registerConfirmInput != null) registerConfirmInput.text = "";
        }

        /// <summary>
        /// A public client always goes through PrepareClient, and the dropdown is ignored.
        /// Otherwise the selection is clamped: with 3 servers, a value of -1 maps to 0 and a value
        /// of 5 maps to 2. The options are rebuilt from serverList every frame.
        /// </summary>
        void ApplySelectedServer() {
            if (manager == null) return;
            if (WTPublicServer.IsPublicClient) { WTPublicServer.PrepareClient(manager); return; }
            if (serverDropdown == null || manager.serverList == null || manager.serverList.Count == 0)
                return;

            int selectedServer = Mathf.Clamp(serverDropdown.value, 0, manager.serverList.Count - 1);
            serverDropdown.interactable = !manager.isNetworkActive && !registrationOpen;
            serverDropdown.options = manager.serverList.Select(
                sv => new Dropdown.OptionData(sv.name)).ToList();
            manager.networkAddress = manager.serverList[selectedServer].ip;
            WTPublicServer.PrepareClient(manager);
        }

        /// <summary>
        /// Runs once from Start. For a public client it hides the server choice and the host and
        /// dedicated buttons.
        /// </summary>
        void ApplyPublicChrome() {
            if (!WTPublicServer.IsPublicClient) return;
            if (serverDropdown != null) serverDropdown.gameObject.SetActive(false);
            if (hostButton != null) hostButton.gameObject.SetActive(false);
            if (dedicatedButton != null) dedicatedButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns false and shows a popup when PrepareClient fails. On success,
        /// officialConnectPending is set to true only for a public client.
        /// </summary>
        bool BeginClient() {
            if (!WTPublicServer.PrepareClient(manager)) {
                if (uiPopup != null)
                    uiPopup.Show("The official server is unavailable. Check your connection and try again.");
                return false;
            }
            manager.officialConnectPending = WTPublicServer.IsPublicClient;
            return true;
        }

        /// <summary>
        /// Does nothing while the network is active or when the form could not be built. It resets
        /// the attempt flags and prefills the username from the login field only when the
        /// registration field is empty.
        /// </summary>
        void OpenRegistration() {
            if (manager != null && manager.isNetworkActive) return;
            EnsureRegistrationForm();
            if (registrationRoot == null) return;
            bool wasOpen = registrationOpen;
            registrationOpen = true;
            registrationInFlight = false;
            registrationAttemptStarted = false;
            registrationResultReceived = false;
            // Closing sets registrationOpen to false, so each reopen restarts the 7-second
            // countdown. Calling this while the form is already open keeps the running countdown.
            if (!wasOpen) registrationUnlockAt = Time.unscaledTime + 7.0f;
            if (registerAccountInput != null && accountInput != null &&
                string.IsNullOrEmpty(registerAccountInput.text))
                registerAccountInput.text = accountInput.text;
        }

        /// <summary>
        /// Copies the trimmed registration username back to the login field. Stopping an active
        /// client abandons any registration connection still in progress.
        /// </summary>
        void CloseRegistration() {
            registrationOpen = false;
            registrationInFlight = false;
            registrationAttemptStarted = false;
            if (auth != null) auth.registerPending = false;
            if (registerAccountInput != null && accountInput != null)
                accountInput.text = registerAccountInput.text.Trim();
            if (manager != null && NetworkClient.active) manager.StopClient();
        }

        /// <summary>
        /// Repeats the button's availability check, so a click cannot go through while the
        /// countdown runs, the fields fail validation, the network is busy or an attempt is already
        /// in flight.
        /// </summary>
        void SubmitRegistration() {
            if (auth == null || manager == null || registerAccountInput == null) return;
            bool fieldsLookValid = WTAccountRegistration.RegistrationFieldsLookValid(
                registerAccountInput.text, registerPasswordInput.text,
                registerConfirmInput.text, registerEmailInput.text, auth.accountMaxLength);
            if (!WTAccountRegistration.CreateButtonAvailable(Time.unscaledTime,
                    registrationUnlockAt, fieldsLookValid, manager.isNetworkActive,
                    registrationInFlight)) return;

            registrationInFlight = true;
            registrationAttemptStarted = false;
            registrationResultReceived = false;
            // Flags the authenticator for registration and hands it the trimmed account, the
            // password, the confirmation, the trimmed email (empty when null) and the password
            // length.
            auth.registerPending = true;
            auth.loginAccount = registerAccountInput.text.Trim();
            auth.loginPassword = registerPasswordInput.text;
            auth.registerConfirmPassword = registerConfirmInput.text;
            auth.registerEmail = registerEmailInput.text == null
                ? "" : registerEmailInput.text.Trim();
            auth.registerPasswordLength = registerPasswordInput.text.Length;
            // On refusal only the in-flight flag is cleared, so the Create button can unlock
            // again.
            if (!BeginClient()) {
                registrationInFlight = false;
                return;
            }
            manager.StartClient();
        }

        /// <summary>
        /// Affects only the two registration password fields; the login password field keeps its
        /// masking.
        /// </summary>
        void TogglePasswordVisible() {
            passwordsVisible = !passwordsVisible;
            ApplyPasswordVisibility(registerPasswordInput);
            ApplyPasswordVisibility(registerConfirmInput);
            if (showPasswordLabel != null)
                showPasswordLabel.text = WTLocalization.Get(passwordsVisible ?
                                                "ui.hide_password" : "ui.show_password");
        }

        /// <summary>
        /// Reads the text before the content type changes and writes it back afterwards.
        /// ForceLabelUpdate then redraws the label with or without masking.
        /// </summary>
        void ApplyPasswordVisibility(InputField field) {
            if (field == null) return;
            string current = field.text;
            field.contentType = passwordsVisible ?
                InputField.ContentType.Standard : InputField.ContentType.Password;
            field.text = current;
            field.ForceLabelUpdate();
        }

        /// <summary>
        /// Follows one attempt through its states. A submit sets in-flight while Offline; a later
        /// frame that sees connecting, active or handshake marks the attempt as started; once the
        /// client is back Offline and inactive, the attempt ends. If no reply arrived by then, the
        /// unconfirmed popup appears.
        /// </summary>
        void RefreshRegistration(bool showing) {
            if (!showing || createAccountButton == null || auth == null) return;
            if (registrationInFlight &&
                (NetworkClient.active || NetworkClient.isConnecting ||
                 manager.state == NetworkState.Handshake))
                registrationAttemptStarted = true;
            if (registrationInFlight && registrationAttemptStarted &&
                manager.state == NetworkState.Offline && !NetworkClient.active &&
                !NetworkClient.isConnecting) {
                registrationInFlight = false;
                auth.registerPending = false;
                if (!registrationResultReceived && uiPopup != null)
                    uiPopup.Show(WTLocalization.Get("ui.register_unconfirmed"));
            }
            bool fieldsLookValid = WTAccountRegistration.RegistrationFieldsLookValid(
                registerAccountInput.text, registerPasswordInput.text,
                registerConfirmInput.text, registerEmailInput.text, auth.accountMaxLength);
            // The helper combines the countdown, the field check, the network activity and the
            // in-flight flag.
            createAccountButton.interactable =
                WTAccountRegistration.CreateButtonAvailable(Time.unscaledTime,
                    registrationUnlockAt, fieldsLookValid,
                    manager.isNetworkActive, registrationInFlight);
            // The label comes from the countdown helper; the initial "Create Account (7)" text
            // matches the 7-second delay.
            if (createAccountLabel != null)
                createAccountLabel.text = WTAccountRegistration.CreateButtonLabel(
                    Time.unscaledTime, registrationUnlockAt);
            if (registrationStatus == null) return;
            // Status priority is connecting, then handshake, then blank during the countdown, then
            // a missing-fields hint, and otherwise blank.
            if (NetworkClient.isConnecting) registrationStatus.text = WTLocalization.Get("ui.connecting");
            else if (manager.state == NetworkState.Handshake) registrationStatus.text = WTLocalization.Get("ui.handshake");
            else if (Time.unscaledTime < registrationUnlockAt) registrationStatus.text = "";
            else if (!fieldsLookValid)
                registrationStatus.text = WTLocalization.Get("ui.register_need_fields");
            else registrationStatus.text = "";
        }

        /// <summary>
        /// Marks the reply as received so RefreshRegistration will not report it as unconfirmed.
        /// Success closes the form, puts the returned account in the login field and clears every
        /// password, including the one held by auth. A failure leaves the form open with its
        /// entries intact.
        /// </summary>
        void OnRegistrationResult(RegistrationResultMsg message) {
            registrationResultReceived = true;
            registrationInFlight = false;
            if (auth != null) auth.registerPending = false;
            if (message.success) {
                registrationOpen = false;
                if (registrationRoot != null) registrationRoot.SetActive(false);
                if (accountInput != null) accountInput.text = message.account ?? "";
                if (passwordInput != null) passwordInput.text = "";
                if (registerPasswordInput != null) registerPasswordInput.text = "";
                if (registerConfirmInput != null) registerConfirmInput.text = "";
                if (auth != null) auth.loginPassword = "";
            }
            if (uiPopup != null && !string.IsNullOrEmpty(message.text))
                uiPopup.Show(message.text);
        }

        /// <summary>
        /// Builds the form once. If it already exists or the panel, account input or login button
        /// is missing, it returns and leaves registrationRoot null, which OpenRegistration checks.
        /// The form is parented to the enclosing Canvas when one is found, otherwise to the panel's
        /// parent.
        /// </summary>
        void EnsureRegistrationForm() {
            if (registrationRoot != null || panel == null ||
                accountInput == null || loginButton == null) return;
            Transform parent = panel.transform.parent;
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            if (canvas != null) parent = canvas.transform;

            registrationRoot = new GameObject("WT Registration",
                typeof(RectTransform), typeof(Image));
            registrationRoot.transform.SetParent(parent, false);
            RectTransform root = registrationRoot.GetComponent<RectTransform>();
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            // The ContentSizeFitter added below sizes the height to the children, so only the 440
            // width and the centring really hold.
            root.sizeDelta = new Vector2(440, 520);
            root.anchoredPosition = Vector2.zero;
            Image rootImage = registrationRoot.GetComponent<Image>();
            Image loginPanelImage = panel.GetComponent<Image>();
            // Copies the login panel's sprite and colour so the form matches it, with a fixed
            // colour as the fallback.
            if (loginPanelImage != null) {
                rootImage.sprite = loginPanelImage.sprite;
                rootImage.type = loginPanelImage.type;
                rootImage.color = loginPanelImage.color;
            } else {
                rootImage.color = new Color(0.16f, 0.11f, 0.07f, 0.96f);
            }

            VerticalLayoutGroup layout = registrationRoot.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(18, 18, 16, 16);
            layout.spacing = 6;
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            ContentSizeFitter fitter = registrationRoot.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Font font = RegistrationFont();
            Color textColor = RegistrationTextColor();
            AddNotice(registrationRoot.transform, font, textColor,
                      WTLocalization.Get("ui.create_account"), 20, 28);
            AddNotice(registrationRoot.transform, font, textColor, WTLocalization.Get("ui.register_notice"), 13, 58);
            // Child order follows creation order. The password field is cloned after the username;
            // then the show button and the row are appended, and moving both into the row leaves
            // the row right after the username.
            registerAccountInput = CloneInput("Username", "Username", false, 16);
            registerPasswordInput = CloneInput("Password", "Password", true, 64);
            Button showButton = CreateButton(registrationRoot.transform,
                                             WTLocalization.Get("ui.show_password"), font, textColor);
            showPasswordLabel = showButton.GetComponentInChildren<Text>();
            LayoutElement showLayout = showButton.GetComponent<LayoutElement>();
            showLayout.preferredWidth = 76; showLayout.minWidth = 76;
            showLayout.preferredHeight = 34; showLayout.flexibleWidth = 0;
            PlacePasswordRow(registerPasswordInput, showButton);
            showButton.onClick.AddListener(TogglePasswordVisible);
            // Character limits are 16 for the username, 64 for the passwords and 254 for the
            // email.
            registerConfirmInput = CloneInput("Confirm Password", "Confirm password", true, 64);
            registerEmailInput = CloneInput("Email", "Email (optional)", false, 254);
            registerEmailInput.contentType = InputField.ContentType.EmailAddress;
            AddNotice(registrationRoot.transform, font, textColor, WTLocalization.Get("ui.register_email_notice"), 12, 48);
            createAccountButton = CreateButton(registrationRoot.transform, "Create Account (7)", font, textColor);
            createAccountLabel = createAccountButton.GetComponentInChildren<Text>();
            createAccountButton.onClick.AddListener(SubmitRegistration);
            Button backButton = CreateButton(registrationRoot.transform, WTLocalization.Get("ui.back_to_login"), font, textColor);
            backButton.onClick.AddListener(CloseRegistration);
            registrationStatus = AddNotice(registrationRoot.transform, font, textColor, "", 13, 36);
            // Built inactive; Update activates it only while registration is open and the
            // connection is Offline or in handshake.
            registrationRoot.SetActive(false);
        }

        /// <summary>
        /// The field takes all spare width through flexibleWidth 1, while the show button keeps the
        /// fixed 76 width set by the caller.
        /// </summary>
        void PlacePasswordRow(InputField field, Button showButton) {
            GameObject row = new GameObject("Password Row",
                typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(registrationRoot.transform, false);
            HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 6;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true; layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;
            LayoutElement rowLayout = row.GetComponent<LayoutElement>();
            rowLayout.minHeight = 34; rowLayout.preferredHeight = 36;
            field.transform.SetParent(row.transform, false);
            showButton.transform.SetParent(row.transform, false);
            LayoutElement fieldLayout = field.GetComponent<LayoutElement>();
            if (fieldLayout == null) fieldLayout = field.gameObject.AddComponent<LayoutElement>();
            fieldLayout.flexibleWidth = 1; fieldLayout.minHeight = 34;
            fieldLayout.preferredHeight = 36;
        }

        /// <summary>
        /// Instantiates the account input so the copy keeps its sprite, font and colours. It clears
        /// the copy's listeners and text, then sets the limit, a single line and the masking.
        /// </summary>
        InputField CloneInput(string name, string placeholder, bool password, int limit) {
            GameObject go = Object.Instantiate(accountInput.gameObject, registrationRoot.transform);
            go.name = name;
            InputField field = go.GetComponent<InputField>();
            field.onValueChanged.RemoveAllListeners();
            field.onEndEdit.RemoveAllListeners();
            field.text = "";
            field.characterLimit = limit;
            field.lineType = InputField.LineType.SingleLine;
            field.contentType = password ?
                InputField.ContentType.Password : InputField.ContentType.Standard;
            if (field.placeholder is Text text) text.text = placeholder;
            LayoutElement layout = go.GetComponent<LayoutElement>();
            if (layout == null) layout = go.AddComponent<LayoutElement>();
            layout.minHeight = 34;
            layout.preferredHeight = 36;
            layout.flexibleWidth = 1;
            field.ForceLabelUpdate();
            return field;
        }

        /// <summary>
        /// Borrows the login button's sprite, image colour and colour transitions, with a fixed
        /// fallback colour. The label stretches over the whole button and ignores raycasts, so
        /// clicks reach the button image.
        /// </summary>
        Button CreateButton(Transform parent, string label, Font font, Color color) {
            GameObject go = new GameObject(label, typeof(RectTransform), typeof(Image),
                                           typeof(Button), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            Image image = go.GetComponent<Image>();
            Image source = loginButton.targetGraphic as Image;
            if (source != null) {
                image.sprite = source.sprite;
                image.type = source.type;
                image.color = source.color;
            } else {
                image.color = new Color(0.28f, 0.18f, 0.09f, 1);
            }
            Button button = go.GetComponent<Button>();
            button.targetGraphic = image;
            button.colors = loginButton.colors;
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.minHeight = 34; layout.preferredHeight = 36; layout.flexibleWidth = 1;

            GameObject textObject = new GameObject("Text",
                typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(go.transform, false);
            RectTransform rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            Text text = textObject.GetComponent<Text>();
            text.font = font; text.fontSize = 15;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color; text.text = label;
            text.raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Gives each notice a fixed height. Text wraps horizontally and anything beyond the height
        /// is cut off.
        /// </summary>
        Text AddNotice(Transform parent, Font font, Color color, string message,
                       int size, float height) {
            GameObject go = new GameObject("Notice",
                typeof(RectTransform), typeof(Text), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            Text text = go.GetComponent<Text>();
            text.font = font; text.fontSize = size;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = color;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Truncate;
            text.text = message; text.raycastTarget = false;
            LayoutElement layout = go.GetComponent<LayoutElement>();
            layout.minHeight = height; layout.preferredHeight = height;
            layout.flexibleWidth = 1;
            return text;
        }

        /// <summary>
        /// Falls back from the account input's font to the login button label's font, and then to
        /// Unity's built-in LegacyRuntime.ttf.
        /// </summary>
        Font RegistrationFont() {
            if (accountInput != null && accountInput.textComponent != null &&
                accountInput.textComponent.font != null) return accountInput.textComponent.font;
            Text source = loginButton != null ? loginButton.GetComponentInChildren<Text>() : null;
            if (source != null && source.font != null) return source.font;
            return Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
        }

        /// <summary>
        /// Uses the login button label's colour when that label exists, otherwise a fixed light
        /// colour.
        /// </summary>
        Color RegistrationTextColor() {
            Text source = loginButton != null ? loginButton.GetComponentInChildren<Text>() : null;
            if (source != null) return source.color;
            return new Color(0.93f, 0.86f, 0.72f, 1);
        }
    }
}
