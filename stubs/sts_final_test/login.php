<?php
// Stand-in for the PHP application's login page: checks users in $STS_DATA/sigorta.sqlite.
session_name('SIGORTA_SESSION');
$error = '';
if ($_SERVER['REQUEST_METHOD'] === 'POST') {
    $db = new PDO('sqlite:' . getenv('STS_DATA') . '/sigorta.sqlite');
    $query = $db->prepare('SELECT password_hash FROM users WHERE username = ?');
    $query->execute([$_POST['username'] ?? '']);
    $hash = $query->fetchColumn();
    if ($hash !== false && password_verify($_POST['password'] ?? '', $hash)) {
        session_start();
        session_regenerate_id(true);
        $_SESSION['user'] = $_POST['username'];
        header('Location: index.php');
        exit;
    }
    $error = 'Kullanıcı adı veya şifre hatalı.';
}
?>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><title>Giriş</title></head><body>
<h1>STS Poliçe Takip — Giriş</h1>
<p><?= htmlspecialchars($error) ?></p>
<form method="post"><input name="username"> <input name="password" type="password"> <button>Giriş</button></form>
</body></html>
