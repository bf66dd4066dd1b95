<?php
// Stand-in for the web application's start page: the navigation and a button for each update.
$packages = glob(getenv('APP_DATA') . '/actualizaciones/*.zip') ?: [];
?>
<!DOCTYPE html>
<html lang="es">
<head><meta charset="utf-8"><title>ISIA · Archivo parroquial</title></head>
<body>
<h1>ISIA · Archivo parroquial</h1>
<div class="app-navigation"><nav>
<?php foreach ($packages as $package): ?>
<?php $request = 'isia-update:' . basename($package) . ':' . hash_hmac_file('sha256', $package, getenv('APP_UPDATE_SECRET')); ?>
<button type="button" onclick="window.chrome.webview.postMessage(<?= htmlspecialchars(json_encode($request)) ?>)">Actualizar con <?= htmlspecialchars(basename($package)) ?></button>
<?php endforeach ?>
</nav></div>
</body>
</html>
